namespace GalveRel.Client.Services;

using Windows.System;

public static class ShortcutKeyPolicy
{
    public static bool ShouldBlock(int key, bool alt, bool ctrl, bool shift)
    {
        // Ctrl+Alt+Delete is let through on purpose, and this check comes first so no rule below
        // can block it.
        if (ctrl && alt && key == (int)VirtualKey.Delete) return false;

        // Always blocked: Windows, screenshot, application menu, browser search and home, and launch keys.
        if (key is (int)VirtualKey.Snapshot
            or (int)VirtualKey.LeftWindows
            or (int)VirtualKey.RightWindows
            or (int)VirtualKey.Application
            or (int)VirtualKey.Search
            or (int)VirtualKey.GoHome
            or 180
            or 181
            or 182
            or 183)
            return true;

        // Alt+Tab, Alt+Esc, Alt+Space and Alt+F4 switch away from or close the application.
        if (alt && key is (int)VirtualKey.Tab or (int)VirtualKey.Escape or (int)VirtualKey.Space or (int)VirtualKey.F4)
            return true;
        // Blocks Ctrl+Esc and Ctrl+F4; "key is A or B" matches either value, and the && is
        // evaluated after it.
        return ctrl && key is (int)VirtualKey.Escape or (int)VirtualKey.F4;
    }
}
