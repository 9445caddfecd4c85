using GalveRel.Client.Models;
using GalveRel.Client.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GalveRel.Client;

/// <summary>
/// A dialog with a small form; its primary button closes it only when AcceptAsync finds no
/// problem, otherwise the problem is shown under the fields.
/// </summary>
public abstract class FormDialog : ContentDialog
{
    private readonly StackPanel _fields = new() { Spacing = 10 };
    private readonly TextBlock _problem = new() { Foreground = new SolidColorBrush(Colors.OrangeRed), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

    protected FormDialog(string title, string primaryButtonText)
    {
        Title = title;
        PrimaryButtonText = primaryButtonText;
        CloseButtonText = "Cancel";
        DefaultButton = ContentDialogButton.Primary;
        Content = _fields;
        PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                if (await AcceptAsync() is not { } problem) return;
                args.Cancel = true;
                _problem.Text = problem;
                _problem.Visibility = Visibility.Visible;
            }
            finally { deferral.Complete(); }
        };
    }

    protected void AddFields(params UIElement[] fields)
    {
        foreach (var field in fields) _fields.Children.Add(field);
        _fields.Children.Remove(_problem);
        _fields.Children.Add(_problem);
    }

    /// <summary>
    /// Null when the form is accepted; otherwise the reason the dialog stays open.
    /// </summary>
    protected abstract Task<string?> AcceptAsync();
}

/// <summary>
/// The email and password sign-in form with the API address; signing in happens on its primary
/// button, so a refused sign-in keeps the dialog open with the reason.
/// </summary>
public sealed class LoginDialog : FormDialog
{
    private readonly TextBox _endpoint = new() { Header = "API address" };
    private readonly CheckBox _allowInsecure = new() { Content = "Allow an insecure (HTTP) API address" };
    private readonly TextBox _email = new() { Header = "Email", PlaceholderText = "name@example.com" };
    private readonly PasswordBox _password = new() { Header = "Password" };

    public LoginDialog() : base("Sign in to your family account", "Sign in") => AddFields(_endpoint, _allowInsecure, _email, _password);

    public string Endpoint => _endpoint.Text.Trim();
    public bool AllowInsecureEndpoint => _allowInsecure.IsChecked == true;
    public string? Token { get; private set; }
    public UserInfo? User { get; private set; }
    public ClientSettings Settings { get; } = new();

    /// <summary>
    /// Fills in the saved address; false when that address cannot be used to sign in.
    /// </summary>
    public bool Prepare(string endpoint, bool allowInsecure)
    {
        _endpoint.Text = endpoint;
        _allowInsecure.IsChecked = allowInsecure;
        return ClientLoginValidator.ValidateEndpoint(endpoint, allowInsecure) is null;
    }

    protected override async Task<string?> AcceptAsync()
    {
        var email = ClientLoginValidator.Normalize(_email.Text);
        if (ClientLoginValidator.ValidateEndpoint(Endpoint, AllowInsecureEndpoint) is { } endpointProblem) return endpointProblem;
        if (email is null || string.IsNullOrEmpty(_password.Password)) return "Enter a valid email address and password";
        try
        {
            using var api = new SafeTubeApiClient(Endpoint);
            var result = await api.LoginAsync(email, _password.Password);
            (Token, User) = (result.Token, result.User);
            return null;
        }
        catch (Exception error)
        {
            await AppLogger.WriteExceptionAsync("login.dialog_failed", error, ("endpoint", AppLogger.DescribeEndpoint(Endpoint)));
            return error is InvalidOperationException ? error.Message : "Account verification failed.";
        }
    }
}

/// <summary>
/// Binds this computer: choose one of the family's whitelists, handed in by the caller, or create
/// a new one by name.
/// </summary>
public sealed class DeviceSelectionDialog : FormDialog
{
    private readonly SafeTubeApiClient _api;
    private readonly ComboBox _selector = new() { Header = "Existing whitelist", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox _newName = new() { Header = "Or create a whitelist", PlaceholderText = Environment.MachineName };

    public DeviceSelectionDialog(SafeTubeApiClient api, IReadOnlyList<WhitelistInfo> whitelists) : base("Bind this computer", "Bind")
    {
        _api = api;
        Whitelists = whitelists;
        _selector.ItemsSource = whitelists;
        if (whitelists.Count > 0) _selector.SelectedIndex = 0;
        AddFields(_selector, _newName);
    }

    public IReadOnlyList<WhitelistInfo> Whitelists { get; }
    public WhitelistInfo? Selected { get; private set; }
    public bool BindDevice { get; private set; }

    /// <summary>
    /// A new name wins over the selected entry and creates that whitelist on the server.
    /// </summary>
    protected override async Task<string?> AcceptAsync()
    {
        if (string.IsNullOrWhiteSpace(_newName.Text) && _selector.SelectedItem is not WhitelistInfo)
            return "Choose an existing whitelist or enter a new name.";
        try
        {
            Selected = string.IsNullOrWhiteSpace(_newName.Text)
                ? (WhitelistInfo)_selector.SelectedItem
                : await _api.CreateWhitelistAsync(_newName.Text.Trim());
            BindDevice = true;
            return null;
        }
        catch (Exception error)
        {
            await AppLogger.WriteExceptionAsync("device.whitelist_create_failed", error);
            return error.Message;
        }
    }
}

/// <summary>
/// The API address, whether an HTTP address is allowed, and the three client settings.
/// </summary>
public sealed class SettingsDialog : FormDialog
{
    private static readonly string[] Themes = ["System", "Light", "Dark"];
    private readonly TextBox _endpoint = new() { Header = "API address" };
    private readonly CheckBox _allowInsecure = new() { Content = "Allow an insecure (HTTP) API address" };
    private readonly ToggleSwitch _startInAppSettingsNavigation = new() { Header = "Start in the app's settings navigation" };
    private readonly ComboBox _theme = new() { Header = "Theme", ItemsSource = Themes };
    private readonly TextBox _language = new() { Header = "Language", PlaceholderText = "en-US" };

    public SettingsDialog(string endpoint, bool allowInsecure, ClientSettings settings) : base("Settings", "Save")
    {
        _endpoint.Text = endpoint;
        _allowInsecure.IsChecked = allowInsecure;
        _startInAppSettingsNavigation.IsOn = settings.StartInAppSettingsNavigation;
        _theme.SelectedItem = settings.Theme is "Light" or "Dark" ? settings.Theme : "System";
        _language.Text = settings.CurrentLanguage ?? string.Empty;
        AddFields(_endpoint, _allowInsecure, _startInAppSettingsNavigation, _theme, _language);
    }

    public string Endpoint => _endpoint.Text.Trim();
    public bool AllowInsecureEndpoint => _allowInsecure.IsChecked == true;
    public bool StartInAppSettingsNavigation => _startInAppSettingsNavigation.IsOn;
    public string? Theme => _theme.SelectedItem is string theme and ("Light" or "Dark") ? theme : null;
    public string? CurrentLanguage => string.IsNullOrWhiteSpace(_language.Text) ? null : _language.Text.Trim();

    protected override Task<string?> AcceptAsync() => Task.FromResult(ClientLoginValidator.ValidateEndpoint(Endpoint, AllowInsecureEndpoint));
}
