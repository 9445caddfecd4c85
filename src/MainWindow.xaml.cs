/*
 * Hosts the page and carries out its requests: page events switch always-on-top on the overlapped
 * presenter, install or remove a global low-level keyboard hook, and ask to close. After each hook
 * change the page is told whether a hook is active. A user's close waits for the page to confirm
 * it, and the hook is removed once the window has closed.
 */
using System.Runtime.InteropServices;
using GalveRel.Client.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace GalveRel.Client;

/// <summary>
/// Hosts MainPage and does the host's part of its policy: always-on-top, the low-level keyboard
/// hook that swallows blocked shortcuts, and closing only when the page allows it.
/// </summary>
public sealed partial class MainWindow : Window
{
    private const int KeyboardLowLevelHook = 13, KeyDown = 0x100, KeyUp = 0x101, SystemKeyDown = 0x104, SystemKeyUp = 0x105;
    private const int ControlKey = 0x11, ShiftKey = 0x10, AltFlag = 0x20;
    private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr message, IntPtr data);
    /// <summary>
    /// Kept in a field so the delegate passed to SetWindowsHookEx stays alive while the hook uses
    /// it.
    /// </summary>
    private readonly LowLevelKeyboardProc _keyboardProc;
    /// <summary>
    /// Zero while no hook is installed, including after a failed install.
    /// </summary>
    private IntPtr _keyboardHook;
    /// <summary>
    /// Lets the repeated Close get past the Closing handler without asking again.
    /// </summary>
    private bool _closeAllowed;

    public MainWindow()
    {
        InitializeComponent();
        _keyboardProc = KeyboardHook;
        Page.AlwaysOnTopChanged += (_, onTop) => { if (AppWindow.Presenter is OverlappedPresenter presenter) presenter.IsAlwaysOnTop = onTop; };
        Page.SystemShortcutsChanged += (_, block) => SetShortcutHook(block);
        Page.CloseRequested += (_, _) => { _closeAllowed = true; Close(); };
        // Closing waits for the page's answer (the exit PIN), so the first close is cancelled and
        // repeated once the page agrees.
        AppWindow.Closing += async (_, args) =>
        {
            if (_closeAllowed) return;
            // Set before the first await, because the close is decided when the handler first
            // yields.
            args.Cancel = true;
            try { if (!await Page.ConfirmCloseAsync()) return; }
            catch (Exception exception) { await AppLogger.WriteExceptionAsync("app.close_confirmation_failed", exception); return; }
            _closeAllowed = true;
            Close();
        };
        Closed += (_, _) => SetShortcutHook(false);
    }

    private void SetShortcutHook(bool block)
    {
        // A second install is skipped, and a failed unhook keeps the handle, so the reported
        // status matches the real hook.
        if (block && _keyboardHook == IntPtr.Zero)
            _keyboardHook = SetWindowsHookEx(KeyboardLowLevelHook, _keyboardProc, GetModuleHandle(null), 0);
        else if (!block && _keyboardHook != IntPtr.Zero && UnhookWindowsHookEx(_keyboardHook))
            _keyboardHook = IntPtr.Zero;
        Page.ReportShortcutHookStatus(_keyboardHook != IntPtr.Zero);
    }

    private IntPtr KeyboardHook(int code, IntPtr message, IntPtr data)
    {
        // Negative codes are passed on untouched, and only the four key-down and key-up messages
        // are checked.
        if (code >= 0 && (int)message is KeyDown or KeyUp or SystemKeyDown or SystemKeyUp)
        {
            // KBDLLHOOKSTRUCT starts with the virtual key code; its flags word carries Alt.
            var key = Marshal.ReadInt32(data);
            // The flags word comes after the key code and the scan code, at byte offset 8.
            var alt = (Marshal.ReadInt32(data, 8) & AltFlag) != 0;
            // GetAsyncKeyState is negative while the key is held down. Returning 1 swallows the
            // key.
            if (ShortcutKeyPolicy.ShouldBlock(key, alt, GetAsyncKeyState(ControlKey) < 0, GetAsyncKeyState(ShiftKey) < 0))
                return 1;
        }
        // Every key that is not blocked goes on to the next hook.
        return CallNextHookEx(_keyboardHook, code, message, data);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int hookId, LowLevelKeyboardProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);
}
