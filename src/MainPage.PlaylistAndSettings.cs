/*
 * Handles the main page's embedded playback pausing, single-playlist refresh, whitelist binding
 * and settings dialog. Playlist_Click fetches playlists from the server and rebuilds the local
 * playlist and video lists through ApplyContent. It then saves the content cache and loads the
 * playlist's videos. After each server await it checks that the whitelist, user and endpoint
 * captured at click time are still selected, and stops otherwise. _playlistRefreshes is shared
 * state that keeps the same playlist from being refreshed twice at once.
 * EnsureWhitelistSelectionAsync fills _state.Whitelist from a dialog.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace GalveRel.Client;

public sealed partial class MainPage : Page
{
    private async Task PauseEmbeddedPlaybackAsync()
    {
        try
        {
            if (Browser.CoreWebView2 is not null)
            {
                // Playback counts as blocked when there is no whitelist, when it is not active
                // (the null check makes null count as inactive), or when the restriction panel is
                // showing. The flag is set on the page before every video and audio element is
                // paused.
                var blocked = _state.Whitelist?.IsActive != true || RestrictionPanel.Visibility == Visibility.Visible;
                await Browser.CoreWebView2.ExecuteScriptAsync(
                    "window.galverelPlaybackBlocked = " + (blocked ? "true" : "false") + "; document.querySelectorAll('video,audio').forEach(v => v.pause());");
            }
        }
        catch (Exception ex)
        {
            // Script failures are logged and swallowed, so callers carry on.
            await AppLogger.WriteExceptionAsync("playback.pause_failed", ex);
        }
    }

    /// <summary>
    /// This async void click handler catches its own exceptions, because an exception escaping here
    /// could not be awaited by anyone.
    /// </summary>
    private async void Playlist_Click(object sender, RoutedEventArgs e)
    {
        // HashSet.Add returns false when the id is already present, so a second click during a
        // refresh is ignored; the id is removed in the finally block.
        if (!CanUserNavigate() || sender is not Button { Tag: PlaylistItem playlist } ||
            playlist.Id is null || _api is null || _state.Whitelist is null ||
            !_playlistRefreshes.Add(playlist.Id))
            return;

        // These values are captured before any await so later checks compare against the selection
        // at click time.
        var api = _api;
        var whitelistId = _state.Whitelist.Id;
        var userId = _state.User?.Id;
        var endpoint = _state.EndpointUrl;
        try
        {
            StatusText.Text = $"Refreshing playlist information: {playlist.Name}…";
            await AppLogger.WriteEventAsync("playlist.metadata_refresh_started", ("localPlaylistId", playlist.Id));
            var refreshedPlaylists = await api.GetPlaylistsAsync(whitelistId, userId, CancellationToken.None);
            // If the user switched whitelist, user or endpoint during the request, the result is
            // discarded.
            if (!IsUserSelectionCurrent(whitelistId, userId, endpoint)) return;

            var updated = refreshedPlaylists.FirstOrDefault(p => p.Id == playlist.Id);
            // The clicked playlist takes the server's new data and is dropped when the server no
            // longer has it; the others are kept as loaded.
            bool IsLoadedPlaylist(PlaylistItem item) => item.Id != playlist.Id || updated is not null;
            // The null-forgiving operator holds because IsLoadedPlaylist has already dropped the
            // clicked playlist when updated is null. For example, with A, B and C loaded, clicking
            // B when the server no longer returns B keeps A and C.
            PlaylistItem CloneForCache(PlaylistItem item) => item.Id == playlist.Id ? updated! : item;
            var retainedPlaylists = _playlists.Where(IsLoadedPlaylist).Select(CloneForCache).ToList();
            var retainedVideos = ClientContentCachePolicy.RetainPlaylistVideos(_playlists, retainedPlaylists, _playlistVideos);
            ApplyContent(_channels.ToList(), retainedPlaylists, retainedVideos);
            await AppLogger.WriteEventAsync("playlist.metadata_refresh_applied",
                ("localPlaylistId", playlist.Id), ("playlistType", updated?.PlaylistType),
                ("isAutoPlay", updated?.IsAutoPlay.ToString()));
            // A cache save failure is only logged; the on-screen lists were already updated.
            try { await PersistContentCacheAsync(whitelistId, userId, endpoint); }
            catch (Exception cacheEx) { await AppLogger.WriteExceptionAsync("playlist.metadata_cache_save_failed", cacheEx); }
            if (!IsUserSelectionCurrent(whitelistId, userId, endpoint)) return;

            if (updated is null)
            {
                StatusText.Text = "This playlist was deleted or unassigned. It has been removed from the local list.";
                return;
            }
            // A failed video load keeps the refreshed metadata and shows a notice that includes
            // the current status text.
            if (!await EnsurePlaylistVideosAsync(updated))
                if (IsUserSelectionCurrent(whitelistId, userId, endpoint))
                    ShowNotice($"{updated.Name}: playlist information was updated, but the video list could not be refreshed. {StatusText.Text}");
        }
        catch (Exception ex)
        {
            // The notice is shown only while the same selection is current, but the failure is
            // logged either way.
            if (IsUserSelectionCurrent(whitelistId, userId, endpoint))
                ShowNotice($"{playlist.Name}: could not refresh playlist information. The previous type and autoplay status were kept. {FriendlyMessage(ex, "Could not refresh the playlist. Please try again later.")}");
            await AppLogger.WriteExceptionAsync("playlist.metadata_refresh_failed", ex,
                ("localPlaylistId", playlist.Id), ("endpoint", AppLogger.DescribeEndpoint(endpoint)));
        }
        finally { _playlistRefreshes.Remove(playlist.Id); }
    }

    private async Task<bool> EnsureWhitelistSelectionAsync()
    {
        if (_api is null) return false;
        var whitelists = await _api.GetWhitelistsAsync();
        var selector = new ComboBox { Header = "Existing whitelist", ItemsSource = whitelists, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The first whitelist is preselected; with none, the selector stays empty.
        if (whitelists.Count > 0) selector.SelectedIndex = 0;
        var newName = new TextBox { Header = "Or create a whitelist", PlaceholderText = Environment.MachineName };
        var validation = new TextBlock { Foreground = new SolidColorBrush(Colors.OrangeRed), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(selector); panel.Children.Add(newName); panel.Children.Add(validation);

        var dialog = CreateDialog("Bind this computer", panel, "Bind", "Cancel");
        // Setting args.Cancel keeps the dialog open with a message when neither a name nor an
        // existing whitelist is given.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (string.IsNullOrWhiteSpace(newName.Text) && selector.SelectedItem is not WhitelistInfo)
            {
                args.Cancel = true;
                validation.Text = "Choose an existing whitelist or enter a new name.";
                validation.Visibility = Visibility.Visible;
            }
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return false;
        // A non-blank new name takes precedence over the selected whitelist and is trimmed before
        // creation.
        _state.Whitelist = string.IsNullOrWhiteSpace(newName.Text)
            ? selector.SelectedItem as WhitelistInfo
            : await _api.CreateWhitelistAsync(newName.Text.Trim());
        // This covers a null result from creation or a selection that is not a WhitelistInfo.
        if (_state.Whitelist is null) throw new InvalidOperationException("Select a whitelist or enter a new whitelist name.");
        return true;
    }

    private async Task OpenSettingsAsync()
    {
        var panel = await BuildActivatedPanelAsync();
        var viewer = new ScrollViewer
        {
            Content = panel,
            MaxHeight = Math.Max(240, XamlRoot.Size.Height - 190),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Settings",
            Content = viewer,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Overriding this resource lets the dialog grow beyond ContentDialog's default maximum
        // width, up to 760.
        dialog.Resources["ContentDialogMaxWidth"] = 760d;
        await dialog.ShowAsync();
    }
}
