/*
 * Handles the sign-in button, which signs out when a user is already set and otherwise signs in.
 * Sign-out clears the stored user, family and token, saves the state, empties the displayed
 * content, reloads cached content and then refreshes it. Sign-in checks the endpoint and collects
 * an email and password in a dialog. It authenticates through a separate API client, stores the
 * returned token, family and user, and rebuilds the main client. The authenticated session is
 * loaded only after the busy state has been cleared.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace GalveRel.Client;

public sealed partial class MainPage : Page
{
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // Repeated clicks are dropped while a sign-in request is pending; the flag is set only
        // after the dialog closes, so the sign-out path does not use it.
        if (_loginInProgress) return;
        if (_state.User is not null)
        {
            SetBusy("login", "Signing out…");
            try
            {
                // The identity fields are cleared before saving, so the saved state holds no
                // token, and the API client is rebuilt only after they are null.
                _state.User = null; _state.Family = null; _state.Token = null; await _stateStore.SaveAsync(_state); RecreateApiClient(); UpdateIdentityAndPolicy();
                // The displayed lists are emptied before the cache reload, so nothing from the
                // signed-in session stays on screen if that reload fails.
                ApplyContent(Array.Empty<YoutubeChannelItem>(), Array.Empty<PlaylistItem>(), new Dictionary<string, List<VideoItem>>(), null);
                await LoadCachedContentAsync();
                // The busy message is cleared before the network refresh starts; the finally block
                // clears it again, which leaves it unchanged.
                SetBusy("login", null);
                await RefreshContentAsync(); StatusText.Text = "Signed out";
            }
            catch (Exception ex)
            {
                // A failed save or reload still leaves this session signed out, with a client that
                // carries no token.
                await AppLogger.WriteExceptionAsync("logout.failed", ex);
                RecreateApiClient(); UpdateIdentityAndPolicy(); ShowError(FriendlyMessage(ex, "Signed out, but the local state could not be saved or reloaded."));
            }
            finally { SetBusy("login", null); }
            return;
        }
        // A non-null result is an error message, shown as it is, and the dialog is never opened.
        var endpointValidation = ClientLoginValidator.ValidateEndpoint(_state.EndpointUrl);
        if (endpointValidation is not null) { ShowError(endpointValidation); return; }

        // The field is prefilled with the last email entered, whether or not that attempt
        // succeeded.
        var email = new TextBox { Header = "Email", PlaceholderText = "name@example.com", Text = _state.LastLoginEmail ?? _state.User?.Email ?? string.Empty };
        var password = new PasswordBox { Header = "Password" };
        var validation = new TextBlock { Foreground = new SolidColorBrush(Colors.OrangeRed), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var content = new StackPanel { Spacing = 10 }; content.Children.Add(email); content.Children.Add(password); content.Children.Add(validation);
        var loginDialog = CreateDialog("Sign in to your family account", content, "Sign in", "Cancel");
        // Setting Cancel keeps the dialog open with the hint visible, so the user can fix the
        // input. The email only has to normalize to a non-null value; the trimmed text is what
        // gets sent.
        loginDialog.PrimaryButtonClick += (_, args) => { if (ClientLoginValidator.Normalize(email.Text) is null || string.IsNullOrEmpty(password.Password)) { args.Cancel = true; validation.Text = "Enter a valid email address and password"; validation.Visibility = Visibility.Visible; } };
        if (await loginDialog.ShowAsync() != ContentDialogResult.Primary) return;
        _loginInProgress = true; LoginButton.IsEnabled = false; SetBusy("login", "Verifying account…");
        // The first 8 of the 32 hyphen-free hex digits of a new GUID tag every log line of this
        // attempt, so its entries can be matched up.
        var attempt = Guid.NewGuid().ToString("N")[..8];
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var authenticated = false;
        await AppLogger.WriteAsync("login.started", $"attempt={attempt} endpoint={AppLogger.DescribeEndpoint(_state.EndpointUrl)} email={AppLogger.MaskEmail(email.Text.Trim())}");
        try
        {
            // The email is remembered before authenticating, so it is prefilled next time even if
            // sign-in fails. Its save has its own catch, so a storage error does not stop the
            // attempt.
            _state.LastLoginEmail = email.Text.Trim();
            try { await _stateStore.SaveRuntimeStateAsync(_state); }
            catch (Exception emailError) { await AppLogger.WriteExceptionAsync("login.email_save_failed", emailError); }
            // This client is disposed when the try block ends; the long-lived client is rebuilt
            // only after the new token is stored.
            using var loginApi = new SafeTubeApiClient(_state.EndpointUrl);
            var result = await loginApi.LoginAsync(email.Text.Trim(), password.Password);
            _state.Token = result.Token; _state.Family = result.Family; _state.User = result.User; RecreateApiClient(); UpdateIdentityAndPolicy(); ErrorPanel.Visibility = Visibility.Collapsed;
            StatusText.Text = $"Signed in: {result.User.Name ?? result.User.Email}";
            authenticated = true;
            await AppLogger.WriteAsync("login.authenticated", $"attempt={attempt} elapsedMs={stopwatch.ElapsedMilliseconds} admin={result.User.IsAdmin}");
            // A failed save does not undo the sign-in; the session stays usable in memory and only
            // a notice is shown.
            try { await _stateStore.SaveAsync(_state); }
            catch (Exception sessionSaveError) { await AppLogger.WriteExceptionAsync("login.session_save_failed", sessionSaveError, ("attempt", attempt)); ShowNotice("Signed in, but the local sign-in state could not be saved. You can continue using this session."); }
        }
        catch (Exception ex)
        {
            await AppLogger.WriteExceptionAsync("login.failed", ex, ("attempt", attempt), ("stage", "authenticate"), ("elapsedMs", stopwatch.ElapsedMilliseconds.ToString()), ("endpoint", AppLogger.DescribeEndpoint(_state.EndpointUrl)));
            // Any failure resets all three identity fields, so no partial session survives.
            _state.Token = null; _state.Family = null; _state.User = null; RecreateApiClient(); ShowError(FriendlyMessage(ex, "Account verification failed."));
        }
        finally { _loginInProgress = false; UpdateIdentityAndPolicy(); SetBusy("login", null); }
        // This runs after the finally block, so the flag, button state and busy indicator are
        // reset before the session loads.
        if (authenticated)
            await LoadAuthenticatedSessionAsync(attempt);
    }
}
