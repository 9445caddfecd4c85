/*
 * Main page of the client. The constructor wires the timers, list bindings and a queue that
 * updates mix playlists. MainPage_Loaded restores saved state and the client id, sets up the
 * browser, syncs the device binding, refreshes channels and playlists, then starts autoplay or
 * opens the home page. Device sync applies the whitelist returned by the server, stopping playback
 * and clearing content when the binding, active flag or watch-only mode changes. Autoplay walks
 * playlists through _automaticCycle, fills _playlistSequence and plays by index. Previous/next
 * buttons go to autoplay, the manual sequence or the in-page player, and version counters with
 * captured client, whitelist and endpoint values discard stale awaited work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using Windows.Storage;
using Windows.System;

namespace GalveRel.Client
{
    public sealed partial class MainPage : Page
    {
        public event EventHandler<bool>? AlwaysOnTopChanged;
        public event EventHandler<bool>? SystemShortcutsChanged;
        public event EventHandler? CloseRequested;
        private readonly ObservableCollection<VideoApplicationItem> _videoApplications = new();
        private readonly VideoApplicationPromptState _videoApplicationPrompt = new();
        /// <summary>
        /// Polls the application prompt for expiry every 100 ms.
        /// </summary>
        private readonly DispatcherTimer _videoApplicationTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
        private readonly AutoplayPlaylistCycle _automaticCycle = new();
        private string _shortcutProtectionMessage = "Checking system protection…";
        /// <summary>
        /// Triggers a device sync every minute.
        /// </summary>
        private readonly DispatcherTimer _deviceTimer = new() { Interval = TimeSpan.FromMinutes(1) };
        private readonly ClientStateStore _stateStore = new();
        private readonly ClientContentCacheStore _contentCacheStore = new();
        private readonly MediaPlaybackMonitor _mediaMonitor = new();
        private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromMinutes(10) };
        private readonly DispatcherTimer _playbackTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        private readonly ObservableCollection<YoutubeChannelItem> _visibleChannels = new();
        private readonly ObservableCollection<PlaylistItem> _visiblePlaylists = new();
        private readonly List<YoutubeChannelItem> _channels = new();
        private readonly List<PlaylistItem> _playlists = new();
        /// <summary>
        /// Loaded videos per playlist id, matched case-insensitively.
        /// </summary>
        private readonly Dictionary<string, List<VideoItem>> _playlistVideos = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Task<bool>> _playlistLoads = new(
            StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTimeOffset> _playlistVideoVersions = new(
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A single-slot semaphore, so at most one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _contentCacheWriteGate = new(1, 1);
        private string _activePlaybackSource = "automatic";
        private readonly List<VideoItem> _playlistSequence = new();
        /// <summary>
        /// Position in _playlistSequence; -1 means no position.
        /// </summary>
        private int _playlistSequenceIndex = -1;
        private readonly Dictionary<string, string> _busyOperations = new(StringComparer.Ordinal);
        private ClientState _state = new();
        private long _lastPlaybackTimestamp = Stopwatch.GetTimestamp();
        private readonly ShutdownCountdown _shutdownCountdown = new();
        private readonly HashSet<string> _playlistRefreshes = new(StringComparer.OrdinalIgnoreCase);
        private bool _resumeOnLoad;

        public MainPage()
        {
            InitializeComponent();
            InitializeVideoApplications();
            // Applications are loaded when their tab is selected, but only after the page has
            // initialized.
            ContentTabs.SelectionChanged += async (_, _) =>
            {
                if (_initialized && ReferenceEquals(ContentTabs.SelectedItem, VideoApplicationsTab))
                {
                    await RefreshVideoApplicationsAsync();
                }
            };
            // The queue gets a copied snapshot of the playlists. A playlist is updated only while
            // a client and whitelist exist and the policy reports it outdated, and queue failures
            // are logged.
            _mixSyncQueue = new(
                () => _playlists.ToList(),
                playlist => _api is not null && _state.Whitelist is not null
                    && MixPlaylistSyncPolicy.NeedsUpdate(playlist, _playlistVideoVersions, _playlistVideos),
                SynchronizeOneMixPlaylistAsync,
                ex => AppLogger.WriteExceptionAsync("mix.sync_queue_failed", ex));
            ChannelList.ItemsSource = _visibleChannels;
            PlaylistList.ItemsSource = _visiblePlaylists;
            Loaded += Page_Loaded;
            Unloaded += MainPage_Unloaded;
            _deviceTimer.Tick += DeviceTimer_Tick;
            _refreshTimer.Tick += RefreshTimer_Tick;
            _playbackTimer.Tick += PlaybackTimer_Tick;
        }

        public async Task<bool> ConfirmCloseAsync()
        {
            // When the whitelist needs no PIN, closing needs no confirmation.
            return !PinPolicy.RequiresPin(_state.Whitelist) || await AuthorizeExitAsync();
        }

        private async void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag lets repeated Loaded events initialize only once.
            if (_initialized) return;
            _initialized = true;
            ClientStateMigration.MigrateLegacyData(ApplicationData.Current.LocalSettings.Values);
            _state = await _stateStore.LoadAsync();
            _state.YoutubeSearchQuery = string.Empty;
            // An id repaired from the backup wins; otherwise the stored id is used or a new one is
            // created.
            _clientUuid = ClientIdentityRepair.Resolve(_stateStore.RepairIdentityFromBackup()) ?? await _stateStore.GetOrCreateClientUuidAsync();
            AppLogger.WriteAsync("device.startup");
            // The browser and time policy are set up before the timers start and before the first
            // sync.
            await ConfigureBrowserAsync();
            await EnforceTimePolicyAsync();
            _deviceTimer.Start();
            _refreshTimer.Start();
            _playbackTimer.Start();
            await SynchronizeDeviceAsync();
            var requestVersion = _userNavigationVersion;
            // After a successful refresh, autoplay restarts only if it was already active. After a
            // failed refresh, && binds tighter than ||, so autoplay starts when no channels and no
            // playlists are known, or when loop is set and autoplay is not running.
            if (await RefreshContentAsync())
            {
                if (_automaticPlayback) await StartAutomaticAsync(1, false);
            }
            else if (_channels.Count == 0 && _playlists.Count == 0
                || _state.Whitelist?.AutoplayLoop == true && !_automaticPlayback)
            {
                await StartAutomaticAsync(1, false);
            }
            // Home content opens only if the user has not navigated during startup.
            NavigateInitialContentIfIdle(requestVersion);
        }

        private void MainPage_Unloaded(object sender, RoutedEventArgs e)
        {
            _deviceTimer.Stop();
            _refreshTimer.Stop();
            _playbackTimer.Stop();
            // Dismissing also stops the prompt's expiry timer.
            DismissVideoApplication();
            // With _api cleared, refresh and device sync return false at once instead of using a
            // disposed client; a released client is rebuilt when the page is loaded again.
            _resumeOnLoad = _api is not null;
            _api?.Dispose();
            _api = null;
        }

        private async Task<bool> RefreshContentAsync()
        {
            // Overlapping refreshes are rejected rather than queued.
            if (_refreshing || _api == null) return false;
            _refreshing = true;
            // Each refresh syncs the binding first, because content is fetched per whitelist.
            if (!await SynchronizeDeviceAsync() || _state.Whitelist == null)
            {
                _refreshing = false;
                return false;
            }
            // Client, whitelist, user and endpoint are captured so results can be checked against
            // the state after every await.
            var api = _api;
            var whitelistId = _state.Whitelist.Id;
            var userId = _state.User?.Id;
            var endpoint = _state.EndpointUrl;
            StatusText.Text = "Refreshing channels and playlists…";
            try
            {
                var channelTask = api.GetChannelsAsync(whitelistId, userId);
                var playlistTask = api.GetPlaylistsAsync(whitelistId, userId);
                // Channels and playlists are fetched in parallel; if either fails, the catch keeps
                // the current lists.
                await Task.WhenAll(channelTask, playlistTask);
                if (!IsCurrentRefresh(api, whitelistId, userId, endpoint)) return false;
                var channels = (await channelTask).ToList();
                var playlists = (await playlistTask).ToList();
                // Already-loaded videos are carried over from the old playlist list, so a refresh
                // need not reload them.
                var videos = ClientContentCachePolicy.RetainPlaylistVideos(_playlists, playlists, _playlistVideos);
                ApplyContent(channels, playlists, videos, null);
                try
                {
                    await PersistContentCacheAsync(whitelistId, userId, endpoint);
                }
                catch (Exception cacheEx)
                {
                    await AppLogger.WriteExceptionAsync("configuration.cache_save_failed", cacheEx);
                }
                if (!IsCurrentRefresh(api, whitelistId, userId, endpoint)) return false;
                StatusText.Text = $"Refreshed {_channels.Count} channels and {_playlists.Count} playlists";
                AppLogger.WriteAsync("configuration.refreshed", $"channels={_channels.Count}; playlists={_playlists.Count}; mixUpdatesQueued=true");
                // Mix updates and the applications list start without being awaited.
                _mixSyncQueue.RefreshAsync();
                _ = RefreshVideoApplicationsAsync();
                return true;
            }
            catch (Exception ex)
            {
                await AppLogger.WriteExceptionAsync("configuration.refresh_failed", ex,
                    ("endpoint", AppLogger.DescribeEndpoint(endpoint)));
                if (IsCurrentRefresh(api, whitelistId, userId, endpoint))
                    StatusText.Text = FriendlyMessage(ex, "Could not refresh the lists. The current channels and playlists were preserved.");
                return false;
            }
            finally
            {
                // The flag is cleared first so the follow-up call below is not rejected. If the
                // binding changed during this refresh and a whitelist is still bound, the refresh
                // runs again for the new one.
                _refreshing = false;
                if (!IsCurrentRefresh(api, whitelistId, userId, endpoint) && _api != null && _state.Whitelist != null)
                    _ = RefreshContentAsync();
            }
        }

        private void NavigateInitialContentIfIdle(int requestVersion)
        {
            // The snapshot version, an empty browser, an active whitelist and no restriction panel
            // must all hold, so startup never overrides user navigation.
            if (requestVersion != _userNavigationVersion || Browser.Source is not null
                || _state.Whitelist?.IsActive != true
                || RestrictionPanel.Visibility == Visibility.Visible) return;
            // Autoplay takes precedence over the home page.
            if (ClientPolicy.IsAutoPlayEnabled(_state))
            {
                _ = StartAutomaticAsync(1, false);
                return;
            }
            var uri = GetHomeUri();
            if (uri is not null) NavigateFromApp(uri);
        }

        private async Task<bool> SynchronizeDeviceCoreAsync()
        {
            if (_api == null) return false;
            var api = _api;
            var endpoint = _state.EndpointUrl;
            try
            {
                var previous = _state.Whitelist;
                var device = await api.ResolveWhitelistAsync(_clientUuid);
                // A result for a client or endpoint replaced during the await is discarded without
                // touching state.
                if (!ReferenceEquals(api, _api) || endpoint != _state.EndpointUrl)
                {
                    return false;
                }
                var previousWatch = DevicePlaybackPolicy.WatchOnly(previous);
                _state.Whitelist = device;
                // Becoming inactive or switching watch-only mode cancels the prompt and pending
                // playback work.
                if (device?.IsActive != true
                    || DevicePlaybackPolicy.WatchOnly(device) != previousWatch)
                {
                    DismissVideoApplication();
                    _playbackRequestVersion++;
                    StopPlaybackForPolicy();
                }
                // A different whitelist (including binding or unbinding) clears applications,
                // autoplay and all content, because they belonged to the old binding.
                if (previous?.Id != device?.Id)
                {
                    ResetVideoApplications();
                    StopPlaybackForPolicy();
                    _playbackRequestVersion++;
                    _automaticPlayback = false;
                    ApplyContent([], [], new Dictionary<string, List<VideoItem>>(), null);
                }
                if (device is null)
                {
                    StatusText.Text = "This client is not bound to a whitelist. Scan the Settings QR code in the web admin to bind it.";
                    StopPlaybackForPolicy();
                }
                UpdateIdentityAndPolicy();
                // State is saved only after the new whitelist and policies are applied.
                await EnforceTimePolicyAsync(false, 0);
                await _stateStore.SaveAsync(_state);

                // For a bound device whose active, autoplay or watch-only setting changed, pending
                // playback is invalidated. Autoplay restarts only on the same whitelist when it is
                // active and autoplay is enabled; otherwise playback stops if the device became
                // inactive or the watch mode changed.
                if ((previous?.IsActive != device?.IsActive
                    || previous?.EnableAutoPlay != device?.EnableAutoPlay
                    || previousWatch != DevicePlaybackPolicy.WatchOnly(device)) && device != null)
                {
                    _playbackRequestVersion++;
                    _automaticPlayback = false;
                    if (previous?.Id == device.Id && device.IsActive && ClientPolicy.IsAutoPlayEnabled(_state)) _ = StartAutomaticAsync(1, false);
                    else if (!device.IsActive || previousWatch != DevicePlaybackPolicy.WatchOnly(device))
                        StopPlaybackForPolicy();
                }
                else if (device != null && _automaticPlayback && _automaticCycle.Completed
                    && ClientPolicy.IsAutoPlayEnabled(_state) && (previous?.AutoplayLoop != device.AutoplayLoop
                    || previous?.AutoplayPlaylistMode != device.AutoplayPlaylistMode
                    || !(previous?.AutoplayPlaylistOrder ?? []).SequenceEqual(device.AutoplayPlaylistOrder ?? [])))
                {
                    _ = StartAutomaticAsync(1, false);
                }
                return true;
            }
            catch (Exception ex)
            {
                // On failure the previous whitelist stays in state and callers see false.
                await AppLogger.WriteExceptionAsync("device.sync_failed", ex);
                StatusText.Text = FriendlyMessage(ex, "Could not synchronize client settings. Keeping the current settings.");
                return false;
            }
        }

        private bool CanUserNavigate()
            => DevicePlaybackPolicy.CanInteract(_state.Whitelist) && RestrictionPanel.Visibility != Visibility.Visible;

        private void StopPlaybackForPolicy()
        {
            // Clears the playing state and highlights and stops accepting media messages. It also
            // reapplies browser policy, resets the media monitor to the current monotonic time,
            // stops loading and pauses every audio and video element.
            _mediaPlaying = false;
            UpdatePlaybackToggle();
            UpdatePlaybackHighlights();
            _acceptMediaMessages = false;
            _ = ApplyBrowserPolicyAsync();
            _mediaMonitor.Reset(GetMonotonicSeconds());
            Browser.CoreWebView2?.Stop();
            PauseBrowserAsync();
        }

        private async Task PauseBrowserAsync()
        {
            // Script errors are swallowed, because this runs without being awaited.
            try { await Browser.ExecuteScriptAsync("document.querySelectorAll(\"audio,video\").forEach(media=>media.pause())"); }
            catch { }
        }

        private async Task ApplyBrowserInteractionPolicyAsync()
        {
            if (Browser.CoreWebView2 is null) return;
            await ApplyBrowserPolicyAsync();
            var allow = DevicePlaybackPolicy.CanInteract(_state.Whitelist);
            var suffix = allow ? null : " disabled";
            // In this interpolated string, doubled braces become literal braces. When interaction
            // is not allowed, a style element with a fixed id hides or disables most page and
            // player controls while keeping the progress bar clickable; otherwise the element is
            // removed.
            await Browser.ExecuteScriptAsync($@"(() => {{
                let style = document.getElementById('galverel-watch-only');
                if ({(allow ? "true" : "false")}) {{ style?.remove(); return; }}
                if (!style) {{ style = document.createElement('style'); style.id = 'galverel-watch-only'; document.head.appendChild(style); }}
                style.textContent = '.ytp-goto-watch-history,.ytp-fullscreen-button,.ytp-settings-button,.ytp-right-end-button,.ytp-expand-pause-overlay,ytd-thumbnail,ytd-guide-renderer,ytd-mini-guide-renderer,#guide-button,#sections,#header,#comments,ytd-watch-next-secondary-results-renderer,yt-chip-cloud-renderer{{display:none!important;pointer-events:none!important}}ytd-mini-guide-renderer[is-two-column-layout],ytd-page-manager #container ytd-mini-guide-renderer{{display:none!important}}ytd-app:has(ytd-watch-flexy),ytd-page-manager#page-manager,#content:has(ytd-watch-flexy),#primary:has(ytd-watch-flexy),#columns:has(ytd-watch-flexy),#container:has(ytd-watch-flexy){{--ytd-mini-guide-width:0px!important;margin-left:0!important}}#below,#below *{{pointer-events:none!important}}button,input,textarea,select,yt-formatted-string,[role=button],ytd-thumbnail-overlay-hover-text-renderer ytd-button-renderer{{pointer-events:none!important}}.ytp-chrome-controls{{pointer-events:auto!important}}.ytp-progress-bar-container,.ytp-progress-bar,.ytp-scrubber-container{{pointer-events:auto!important;cursor:pointer!important;z-index:10000!important}}.ytp-left-controls,.ytp-left-controls *,.ytp-time-display,.ytp-chapter-container,.ytp-chapter-title,.ytp-time-current,.ytp-time-separator,.ytp-time-duration{{pointer-events:none!important;cursor:default!important}}.ytp-play-button,.ytp-next-button,.ytp-prev-button,.ytp-subtitles-button,.ytp-mute-button,.ytp-volume-slider{{visibility:hidden!important;pointer-events:none!important}}.ytp-big-mode .ytp-watch-history,.ytp-big-mode .ytp-fullscreen,.ytp-big-mode .ytp-settings{{display:none!important}}';
            }})()");
            // A concatenated verbatim string, so braces are single. It toggles the "disabled"
            // class on the page's enqueue and channel-play buttons to match the same permission.
            await Browser.ExecuteScriptAsync(@"(() => {const playlistSuffix="+(suffix is null ? "''" : "' disabled'")+@",channelSuffix="+(suffix is null ? "''" : "' disabled'")+@";document.querySelectorAll('.galverel-playlist-enqueue').forEach(b=>b.classList.toggle('disabled',!!playlistSuffix));document.querySelectorAll('.galverel-channel-play').forEach(b=>b.classList.toggle('disabled',!!channelSuffix));})()");
        }

        private async Task StartAutomaticAsync(int direction = 1, bool nextPlaylist = false)
        {
            if (_state.Whitelist?.IsActive != true || RestrictionPanel.Visibility == Visibility.Visible) return;
            // A second start does not run alongside the first; it is replayed from the finally
            // block.
            if (_advancingAutomatic)
            {
                _pendingAutomaticRequest = _playbackRequestVersion;
                return;
            }
            _advancingAutomatic = true;
            var request = _playbackRequestVersion;
            try
            {
                var playlists = DevicePlaybackPolicy.AutomaticPlaylists(
                    _playlists, _state.Whitelist.DefaultPlaylistId, false,
                    _state.Whitelist.AutoplayPlaylistOrder);
                // A fresh start resets the cycle. Moving to the next playlist keeps it and passes
                // the current video's playlist as the starting point.
                if (!nextPlaylist) _automaticCycle.Reset();
                _automaticCycle.Configure(playlists.Select(p => p.Id),
                    _state.Whitelist.AutoplayPlaylistMode, _state.Whitelist.Id.ToString(),
                    nextPlaylist ? _currentVideo?.SourcePlaylistId : null);
                // At most one attempt per playlist. Playlists whose videos fail to load are
                // skipped, and a null from Move (end of a non-looping cycle) ends the search.
                for (var attempt = 0; attempt < playlists.Count; attempt++)
                {
                    var playlistId = _automaticCycle.Move(direction, _state.Whitelist.AutoplayLoop);
                    if (playlistId is null) break;
                    var playlist = playlists.First(p => p.Id == playlistId);
                    if (!await EnsurePlaylistVideosAsync(playlist, false)) continue;
                    // Loading may await, so a newer request, inactivity or a restriction ends the
                    // start here.
                    if (request != _playbackRequestVersion || _state.Whitelist?.IsActive != true
                        || RestrictionPanel.Visibility == Visibility.Visible)
                        return;
                    var videos = playlist.IsAutoPlay
                        ? PlaybackQueueBuilder.Build([], [playlist], _playlistVideos)
                        : PlaybackQueueBuilder.BuildPlaylistSequence([playlist], _playlistVideos);
                    if (videos.Count > 0)
                    {
                        _automaticPlayback = true;
                        _playlistSequenceActive = false;
                        _playlistSequence.Clear();
                        _playlistSequence.AddRange(videos);
                        // Forward starts at the first video and backward at the last, e.g. 5
                        // videos with direction -1 → index 4.
                        _playlistSequenceIndex = direction > 0 ? 0 : videos.Count - 1;
                        _activePlaybackSource = "device_autoplay";
                        _activePlaybackRequestId = Guid.NewGuid().ToString("N");
                        StartQueuedVideo(_playlistSequence[_playlistSequenceIndex]);
                        return;
                    }
                }
                // The flag stays set even when nothing plays, so a later device sync can restart
                // autoplay after loop, mode or order changes.
                _automaticPlayback = true;
                _playlistSequence.Clear();
                StopPlaybackForPolicy();
                StatusText.Text = _automaticCycle.Completed && playlists.Count > 0
                    ? "Autoplay completed. Loop is off."
                    : "No videos are available for autoplay. Check the playlist autoplay settings.";
            }
            catch (Exception ex) { await AppLogger.WriteExceptionAsync("autoplay.start_failed", ex); }
            finally
            {
                _advancingAutomatic = false;
                var pending = _pendingAutomaticRequest;
                _pendingAutomaticRequest = null;
                // A request recorded during this run is replayed only if no newer playback request
                // came after it and autoplay is still enabled.
                if (pending == _playbackRequestVersion && ClientPolicy.IsAutoPlayEnabled(_state))
                    _ = StartAutomaticAsync(1, false);
            }
        }

        private async Task AdvanceAutomaticAsync(int direction = 1, bool nextPlaylist = false)
        {
            if (_advancingAutomatic || _state.Whitelist?.IsActive != true
                || RestrictionPanel.Visibility == Visibility.Visible) return;
            // Steps within the current sequence. Passing either end, e.g. index 4 of 5 moving
            // forward, or asking for the next playlist starts the cycle's next playlist.
            var next = _playlistSequenceIndex + direction;
            if (!nextPlaylist && next >= 0 && next < _playlistSequence.Count)
            {
                _playlistSequenceIndex = next;
                StartQueuedVideo(_playlistSequence[next]);
            }
            else await StartAutomaticAsync(direction, true);
        }

        private async void PreviousVideo_Click(object sender, RoutedEventArgs e)
        {
            if (!CanUserNavigate()) return;
            // Autoplay first, then the manual sequence while a previous item exists, otherwise the
            // page's own player.
            if (_automaticPlayback) await AdvanceAutomaticAsync(-1);
            else if (_playlistSequenceActive && _playlistSequenceIndex > 0)
                StartQueuedVideo(_playlistSequence[--_playlistSequenceIndex]);
            else await NavigateYoutubePlayerAsync(false);
        }

        private async void NextVideo_Click(object sender, RoutedEventArgs e)
        {
            if (!CanUserNavigate()) return;
            if (_automaticPlayback) await AdvanceAutomaticAsync();
            else if (_playlistSequenceActive) MoveToNextVideo();
            else await NavigateYoutubePlayerAsync(true);
        }

        private async void NextPlaylist_Click(object sender, RoutedEventArgs e)
        {
            if (!CanUserNavigate()) return;
            if (_automaticPlayback) { await AdvanceAutomaticAsync(1, true); return; }
            // Bumping the version cancels older playback work, and this loop checks it after each
            // await.
            var request = ++_playbackRequestVersion;
            // The current playlist is found by the video's source playlist or by the playlist id
            // in the browser URL. Not found gives -1, so the loop starts at index 0.
            var current = _playlists.FindIndex(p =>
                p.Id == _currentVideo?.SourcePlaylistId || (Browser.Source is not null
                    && ClientPolicy.GetYoutubePlaylistId(Browser.Source) is { } sourcePlaylist
                    && Uri.TryCreate(p.Url, UriKind.Absolute, out var playlistUri)
                    && ClientPolicy.GetYoutubePlaylistId(playlistUri) == sourcePlaylist));
            // Tries each playlist once in wrapping order, e.g. 3 playlists with current 2 → 0, 1,
            // 2.
            for (var offset = 1; offset <= _playlists.Count; offset++)
            {
                var playlist = _playlists[(current + offset) % _playlists.Count];
                // A YouTube playlist with an http(s) URL is opened in the browser; any other
                // playlist plays as a local sequence once its videos load.
                if (playlist.IsYoutubePlaylist && Uri.TryCreate(playlist.Url, UriKind.Absolute, out var uri)
                    && uri.Scheme is "https" or "http")
                {
                    NavigateFromPageLink(uri, Guid.NewGuid().ToString("N"), "sidebar_next_playlist");
                    return;
                }
                if (await EnsurePlaylistVideosAsync(playlist))
                {
                    if (request != _playbackRequestVersion || !CanUserNavigate()) return;
                    if (_playlistVideos.TryGetValue(playlist.Id, out var videos) && videos.Count > 0)
                    { StartPlaylistSequence(playlist.Id); return; }
                }
            }
        }

        private async Task NavigateYoutubePlayerAsync(bool next)
        {
            if (Browser.CoreWebView2 is null) return;
            var request = ClientPolicy.CreateYoutubePlayerNavigation(next);
            try
            {
                // The page script reports the target URL. Only a URL that decodes to an absolute
                // address is opened, and script errors are ignored.
                var json = await Browser.ExecuteScriptAsync(ClientPolicy.YoutubePlayerNavigationScript(request));
                if (ClientPolicy.DecodeScriptResult(json) is { } uriText && Uri.TryCreate(uriText, UriKind.Absolute, out var uri))
                    await OpenBrowserLinkAsync(uri, "player_navigation");
            }
            catch { }
        }

        private async void TogglePlayback_Click(object sender, RoutedEventArgs e)
        {
            if (Browser.CoreWebView2 is null) return;
            try
            {
                var json = await Browser.ExecuteScriptAsync(ClientPolicy.PlaybackToggleScript);
                // The playing flag is taken from the page's reported state after the toggle, not
                // inverted locally.
                var playing = ClientPolicy.PlaybackIsPlaying(ClientPolicy.DecodeScriptResult(json));
                _mediaPlaying = playing;
                UpdatePlaybackToggle();
            }
            catch { }
        }

    }
}
