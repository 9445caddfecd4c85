/*
 * Drives the viewing-time bar and the restriction messages, keeps a trusted clock, runs sign-in
 * and client binding, and routes every browser link through the whitelist. The trusted clock is a
 * UTC base plus monotonic Stopwatch time since an anchor timestamp; server time seen during the
 * update check can move the base forward but never back past the stored last observed instant.
 * Sign-in writes token, user and settings into _state, rebuilds the API client, then binds a
 * whitelist, loads cached content and refreshes it from the server, in that order. User-started
 * browser navigations are cancelled and reopened through the allow-list check, which verifies
 * YouTube videos by cache or API and drops results that a newer request has superseded.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Automation;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.System;

namespace GalveRel.Client;
public sealed partial class MainPage: Page {
 /// <summary>
 /// The two star-sized columns split the bar by the remaining fraction, and a null device shows a
 /// full bar. A null limit fails the lifted limit&gt;0 test, so the label reads unlimited. Example:
 /// a 60-minute limit with 1500 seconds used gives 3600-1500=2100 seconds, shown as "35:00". With
 /// 4000 seconds used the clamp caps usage at 3600, so the label shows 0:00 rather than a negative
 /// time.
 /// </summary>
 void UpdateUsageBar(WhitelistInfo?device,DateTime localNow,long usedSeconds){
  double remaining=device==null?1:DevicePlaybackPolicy.RemainingTimeFraction(device,localNow,usedSeconds);
  UsageUsedColumn.Width=new(1-remaining,GridUnitType.Star);
  UsageRemainingColumn.Width=new(remaining,GridUnitType.Star);
  int?limit=device is null?null:DevicePlaybackPolicy.DailyLimit(device,localNow);
  long remainingSeconds=limit>0?limit.Value*60L-Math.Clamp(usedSeconds,0,limit.Value*60L):0;
  string label=limit>0?$"Remaining viewing time: {remainingSeconds/60}:{remainingSeconds%60:00} ({remaining:P0})":"Remaining viewing time: unlimited";
  ToolTipService.SetToolTip(UsageBar,label);
  AutomationProperties.SetName(UsageBar,label);
 }

 /// <summary>
 /// Returns null when viewing is allowed, otherwise the message for the first failed check, in this
 /// order: disabled, daily limit, viewing window, stop time. A client that is out of time and also
 /// outside its window therefore reports the daily limit.
 /// </summary>
 string?GetRestrictionReason(WhitelistInfo device,DateTime now){
  // Only an explicit false on ProfileIsActive blames the whitelist; null or true falls through to
  // the client message.
  if(!device.IsActive)return device.ProfileIsActive==false?"This whitelist has been disabled by the administrator." : "This client has been disabled by the administrator.";
  bool weekend=now.DayOfWeek==DayOfWeek.Sunday||now.DayOfWeek==DayOfWeek.Saturday;
  int?limit=DevicePlaybackPolicy.DailyLimit(device,now);
  if(!DevicePlaybackPolicy.HasViewingTime(device,now,_state.UsageSeconds))return$"The daily limit of {limit.GetValueOrDefault()} minutes has been reached.";
  if(!DevicePlaybackPolicy.WithinPlaybackWindow(device,now)){
   string start=weekend?device.StartTimeWeekends:device.StartTimeWeekdays;
   string end=weekend?device.EndTimeWeekends:device.EndTimeWeekdays;
   // A failed window check whose start or end string does not parse as a time is reported as an
   // incomplete schedule instead of as outside hours.
   return TimeOnly.TryParse(start,out _)&&TimeOnly.TryParse(end,out _)?$"Allowed viewing hours today: {start}–{end} (local time). Viewing is not allowed at this time.":"The viewing schedule is incomplete. Ask an administrator to set both Start and End.";
  }
  string shutdown=weekend?device.ShutdownTimeWeekends:device.ShutdownTimeWeekdays;
  // A shutdown string that does not parse, such as an empty one, imposes no stop. Only the time of
  // day is compared, so at midnight the check passes again.
  if(TimeOnly.TryParse(shutdown,out TimeOnly shutdownTime)&&TimeOnly.FromDateTime(now)>=shutdownTime)return device.ShutdownComputerAtShutdownTime?$"The scheduled shutdown time {shutdownTime:HH:mm} has been reached. Windows will shut down according to the policy.":$"The scheduled stop time {shutdownTime:HH:mm} has been reached. TubeWhitelist has stopped playback.";
  return null;
 }

 void InitializeTrustedClock(){
  DateTimeOffset now=DateTimeOffset.UtcNow;
  // The later of the last observed UTC instant and the system time is taken, so winding the PC
  // clock back before startup does not rewind the trusted clock.
  _trustedUtcBase=_state.LastObservedUtc?.ToUniversalTime() is { } observed&&observed>now?observed:now;
  // A stored offset wins over the PC's time zone and is clamped to ±840 minutes, the ±14 hour
  // range of real UTC offsets.
  _trustedLocalOffset=_state.TrustedUtcOffsetMinutes.HasValue?TimeSpan.FromMinutes(Math.Clamp(_state.TrustedUtcOffsetMinutes.Value,-840,840)) : TimeZoneInfo.Local.GetUtcOffset(_trustedUtcBase);
  // Later reads add Stopwatch elapsed time to the base, so changing the system clock after this
  // point does not move the trusted clock. The playback timestamp shares the same anchor.
  _trustedClockTimestamp=Stopwatch.GetTimestamp();
  _lastPlaybackTimestamp=_trustedClockTimestamp;
 }

 /// <summary>
 /// Server time is accepted only if it is not earlier than the stored last observed instant, which
 /// then becomes the new base and the new stored value.
 /// </summary>
 void SynchronizeTrustedClock(DateTimeOffset serverTimeUtc,int?utcOffsetMinutes){
  var observed=serverTimeUtc.ToUniversalTime();
  // MinValue stands in when nothing is stored, so the first server time is always accepted.
  _trustedUtcBase=observed>=(_state.LastObservedUtc??DateTimeOffset.MinValue)?observed:_state.LastObservedUtc.GetValueOrDefault();
  if(utcOffsetMinutes.HasValue)_state.TrustedUtcOffsetMinutes=Math.Clamp(utcOffsetMinutes.Value,-840,840);
  // Without an offset from the server, a previously stored offset is kept; only when none was ever
  // stored does the local time zone decide.
  _trustedLocalOffset=_state.TrustedUtcOffsetMinutes.HasValue?TimeSpan.FromMinutes(_state.TrustedUtcOffsetMinutes.Value) : TimeZoneInfo.Local.GetUtcOffset(_trustedUtcBase);
  _trustedClockTimestamp=Stopwatch.GetTimestamp();
  _state.LastObservedUtc=_trustedUtcBase;
 }

 /// <summary>
 /// A zero anchor means the clock was never initialized, so the first read initializes it lazily.
 /// </summary>
 DateTimeOffset GetTrustedUtcNow(){
  if(_trustedClockTimestamp==0)InitializeTrustedClock();
  return _trustedUtcBase+Stopwatch.GetElapsedTime(_trustedClockTimestamp);
 }

 /// <summary>
 /// loginAttempt is a fresh id written into each log entry of this attempt so they can be matched
 /// up.
 /// </summary>
 async void LoginButton_Click(object sender,RoutedEventArgs e){
  LoginButton.Visibility=Visibility.Collapsed;
  await AppLogger.WriteAsync("login.button_clicked");
  // An existing token and user skip the dialog; content is reloaded only if a whitelist is already
  // bound.
  if(_state.User is not null && !string.IsNullOrWhiteSpace(_state.Token)){
   StatusText.Text="Already signed in: "+(_state.User.Name??_state.User.Email);
   if(_state.Whitelist is not null)await LoadAuthenticatedSessionAsync("already_authenticated");
   UpdateIdentityAndPolicy();
   await AppLogger.WriteAsync("login.skipped_existing_session");
   return;
  }
  var login=new LoginDialog();login.XamlRoot=XamlRoot;
  string loginAttempt=Guid.NewGuid().ToString("N");
  if(!login.Prepare(_state.EndpointUrl,_state.AllowInsecureEndpoint)){
   await AppLogger.WriteAsync("login.endpoint_invalid");
   UpdateIdentityAndPolicy();
   return;
  }
  await AppLogger.WriteAsync("login.dialog_opened","attempt="+loginAttempt);
  if(await login.ShowAsync()!=ContentDialogResult.Primary){
   await AppLogger.WriteAsync("login.dialog_cancelled","attempt="+loginAttempt);
   UpdateIdentityAndPolicy();
   return;
  }
  // Clearing Whitelist makes the session load go through binding again, and the new token and
  // endpoint need a rebuilt API client before any request.
  _state.EndpointUrl=login.Endpoint;_state.AllowInsecureEndpoint=login.AllowInsecureEndpoint;_state.Token=login.Token;_state.User=login.User;_state.Whitelist=null;_state.Settings=login.Settings;
  RecreateApiClient();SetBusy("profile_lookup","Loading the client identity…");
  StatusText.Text="Signed in: "+(login.User?.Name??login.User?.Email??"User")+" · Loading client identity";
  await AppLogger.WriteAsync("login.succeeded","attempt="+loginAttempt);
  // The final refresh runs only while the status still has the "Signed in: " form; the failure
  // texts use "Signed in; " and do not match.
  try{await LoadAuthenticatedSessionAsync(loginAttempt);}
  finally{if(StatusText.Text.StartsWith("Signed in: ",StringComparison.Ordinal))UpdateIdentityAndPolicy();}
 }

 /// <summary>
 /// Returns without effect unless a user, token and API client exist. stage names the step in
 /// progress, so the catch logs where a failure happened.
 /// </summary>
 async Task LoadAuthenticatedSessionAsync(string loginAttempt){
  if(_state.User is null||string.IsNullOrWhiteSpace(_state.Token)||_api is null)return;
  string stage="device_binding";
  Stopwatch timer=Stopwatch.StartNew();
  SetBusy("post_login","Signed in. Loading the whitelist and content…");
  StatusText.Text="Signed in: "+(_state.User.Name??_state.User.Email)+" · Loading information";
  await AppLogger.WriteAsync("login.data_load_started","attempt="+loginAttempt);
  try{
  if(_state.Whitelist is null){
   // Only an administrator may do the first binding; anyone else stops here with an error and no
   // content.
   if(!_state.User.IsAdmin){ShowError("Signed in. Initial client binding requires a family administrator account.");StatusText.Text="Signed in; no whitelist is bound";return;}
   if(!await SelectDeviceAsync()){StatusText.Text="Signed in; no whitelist is bound";await AppLogger.WriteAsync("login.device_binding_cancelled",$"attempt={loginAttempt} elapsedMs={timer.ElapsedMilliseconds}");return;}
   stage="save_device";
   // The binding is saved before content loads, so a later failure does not lose it.
   await _stateStore.SaveAsync(_state);UpdateIdentityAndPolicy();
  }
  stage="load_cache";
  // Empty collections clear the previous session's lists before the cache is shown.
  ApplyContent(Array.Empty<YoutubeChannelItem>(),Array.Empty<PlaylistItem>(),new Dictionary<string,List<VideoItem>>(),null);await LoadCachedContentAsync();
  stage="refresh_content";
  // The navigation counter, which BeginPlaybackLog increments on each user link, is read before
  // the refresh so the value passed afterwards is the one from before any click made during it.
  SetBusy("post_login",null);int requestVersion=_userNavigationVersion;
  bool refreshCompleted=await RefreshContentAsync();
  NavigateInitialContentIfIdle(requestVersion);
  await AppLogger.WriteAsync(refreshCompleted?"login.data_load_completed":"login.data_load_incomplete",$"attempt={loginAttempt} elapsedMs={timer.ElapsedMilliseconds}");
  }
  catch(Exception exception){
   await AppLogger.WriteExceptionAsync("login.data_load_failed",exception,("attempt",loginAttempt),("stage",stage),("elapsedMs",timer.ElapsedMilliseconds.ToString()));
   StatusText.Text="Signed in; could not load the whitelist or content";
   ShowError(FriendlyMessage(exception,"Signed in, but the whitelist or content could not be loaded."));
  }
  finally{UpdateIdentityAndPolicy();SetBusy("post_login",null);}
 }
 /// <summary>
 /// An administrator gets the dialog's selection. Anyone else gets the first whitelist only when
 /// there is exactly one or nothing was bound yet. A new selection resets the usage seconds. With
 /// no selection but BindDevice set, token, user and whitelist are cleared and usage reset. The
 /// result is true when either happened.
 /// </summary>
 async Task<bool> SelectDeviceAsync(){var d=new DeviceSelectionDialog(_api!,await _api!.GetWhitelistsAsync());d.XamlRoot=XamlRoot;if(await d.ShowAsync()!=ContentDialogResult.Primary)return false;bool isNewBinding=_state.Whitelist is null;WhitelistInfo? selected=_state.User?.IsAdmin==true?d.Selected:(d.Whitelists.Count==1||isNewBinding?d.Whitelists.FirstOrDefault():null);if(selected is not null){_state.Whitelist=selected;_state.UsageSeconds=0;}else if(d.BindDevice){_state.Token=null;_state.User=null;_state.Whitelist=null;_state.UsageSeconds=0;}return selected is not null||d.BindDevice;}
 /// <summary>
 /// Cancel changes nothing. On accept the API client is rebuilt for the new endpoint before the
 /// state is saved and the theme reapplied.
 /// </summary>
 async Task ShowSettingsAsync(){var d=new SettingsDialog(_state.EndpointUrl,_state.AllowInsecureEndpoint,_state.Settings);d.XamlRoot=XamlRoot;if(await d.ShowAsync()!=ContentDialogResult.Primary)return;_state.EndpointUrl=d.Endpoint;_state.AllowInsecureEndpoint=d.AllowInsecureEndpoint;_state.Settings.StartInAppSettingsNavigation=d.StartInAppSettingsNavigation;_state.Settings.Theme=d.Theme;_state.Settings.CurrentLanguage=d.CurrentLanguage;RecreateApiClient();await _stateStore.SaveAsync(_state);ApplyTheme();NavigateInitialContentIfIdle(_userNavigationVersion);}
 async void ProfileButton_Click(object sender,RoutedEventArgs e)=>await ShowSettingsAsync();
 /// <summary>
 /// Null, zero or negative gives "Unlimited"; 45 gives "45 minutes".
 /// </summary>
 static string FormatLimit(int?minutes)=>minutes is>0?$"{minutes.Value} minutes":"Unlimited";
 /// <summary>
 /// A blank start or end makes the whole window unlimited; "08:00" and "20:00" give "08:00–20:00".
 /// </summary>
 static string FormatWindow(string start,string end)=>string.IsNullOrWhiteSpace(start)||string.IsNullOrWhiteSpace(end)?"Unlimited":start+"–"+end;
 /// <summary>
 /// One canInteract flag enables or disables the home button, browser, lists and every playback
 /// button. When it is false, focus moves to the profile button so keyboard focus does not stay in
 /// the disabled browser. The inactive panel shows only for a bound whitelist with IsActive false,
 /// never when none is bound.
 /// </summary>
 void UpdateIdentityAndPolicy(){LoginButton.Visibility=Visibility.Collapsed;bool canInteract=DevicePlaybackPolicy.CanInteract(_state.Whitelist);HomeButton.IsEnabled=canInteract;RestrictionCloseButton.Content=PinPolicy.RequiresPin(_state.Whitelist)?"Exit with PIN":"Exit TubeWhitelist";
  Browser.IsHitTestVisible=canInteract;Browser.IsTabStop=canInteract;if(!canInteract)ProfileButton.Focus(FocusState.Programmatic);ChannelList.IsEnabled=canInteract;PlaylistList.IsEnabled=canInteract;foreach(var button in PlaybackControls.Children.OfType<Button>())button.IsEnabled=canInteract;InactivePanel.Visibility=_state.Whitelist is{IsActive:false}?Visibility.Visible:Visibility.Collapsed;ApplyBrowserInteractionPolicyAsync();AlwaysOnTopChanged?.Invoke(this,ClientPolicy.IsAlwaysOnTop(_state,false));SystemShortcutsChanged?.Invoke(this,_state.Whitelist?.BlockSystemShortcuts==true);}
 /// <summary>
 /// The old client is disposed before the replacement is built from the current endpoint and token.
 /// </summary>
 void RecreateApiClient(){_api?.Dispose();_api=new(_state.EndpointUrl,_state.Token,_clientUuid);}
 async Task CheckForUpdateAsync(){if(_api is null)return;try{var version=await _api.GetVersionAsync();if(version?.ServerTimeUtc is{} serverTimeUtc)SynchronizeTrustedClock(serverTimeUtc,version.ServerUtcOffsetMinutes);
   if(version is null||!Version.TryParse(version.LatestVersion,out Version? latest))return;Version current=typeof(App).Assembly.GetName().Version??new(1,0,0,0);
   if(latest>current){string action=string.IsNullOrWhiteSpace(version.DownloadUrl)?"Contact an administrator for the installer.":"Download: "+version.DownloadUrl;ShowNotice($"TubeWhitelist {latest} is available. Current version: {current}. {action}");await AppLogger.WriteAsync("update.available",$"current={current}; latest={latest}");}}
  catch(Exception exception){await AppLogger.WriteExceptionAsync("update.check_failed",exception);}
 }
 /// <summary>
 /// Every navigation is cancelled while no active whitelist is bound.
 /// </summary>
 void Browser_NavigationStarting(WebView2 sender,CoreWebView2NavigationStartingEventArgs args){
  if(_state.Whitelist?.IsActive!=true){args.Cancel=true;return;}
  // _appNavigation marks the next navigation as started by the app and is reset here, so it covers
  // just one navigation. Redirects count as app navigation.
  bool userNavigation=!_appNavigation&&args.IsUserInitiated&&!args.IsRedirected;_appNavigation=false;
  if(userNavigation){args.Cancel=true;if(Uri.TryCreate(args.Uri,UriKind.Absolute,out Uri? uri))_=OpenBrowserLinkAsync(uri,"browser_navigation");else LogInvalidBrowserLink("browser_navigation",args.Uri);return;}
  // Media messages stay ignored until the load completes successfully.
  _mediaPlaying=false;_acceptMediaMessages=false;UpdatePlaybackToggle();StatusText.Text="Loading page…";ShowVideoLoading();
 }
 void ShowVideoLoading(){CurrentVideoUrlText.Visibility=Visibility.Collapsed;}
 /// <summary>
 /// The interaction policy is reapplied after each load. Inactive or restricted states stop
 /// playback even if the page loaded.
 /// </summary>
 void Browser_NavigationCompleted(WebView2 sender,CoreWebView2NavigationCompletedEventArgs args){
  ApplyBrowserInteractionPolicyAsync();
  if(_state.Whitelist?.IsActive!=true||RestrictionPanel.Visibility==Visibility.Visible){StopPlaybackForPolicy();return;}
  // OperationCanceled includes navigations cancelled in NavigationStarting, so a rerouted click is
  // not taken as a failure that would skip to the next item.
  if(args.WebErrorStatus==CoreWebView2WebErrorStatus.OperationCanceled)return;
  _acceptMediaMessages=args.IsSuccess;StatusText.Text=args.IsSuccess?"Page loaded":"The page cannot play this video. Trying the next item.";
  if(!args.IsSuccess){
   // A failure with no active playback request still gets a fresh id so the log entry can be
   // traced.
   string requestId=_activePlaybackRequestId??Guid.NewGuid().ToString("N");
   LogPlaybackEvent("playback.failed",requestId,_activePlaybackSource,Browser.Source?.AbsoluteUri,"navigation_failed:"+args.WebErrorStatus);
   MoveToNextVideo(false);
  }
 }
 /// <summary>
 /// Returns 0 when the property is missing or is not a number; a JSON string "5" also gives 0.
 /// </summary>
 static double GetJsonDouble(JsonElement root,string propertyName)=>root.TryGetProperty(propertyName,out JsonElement value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetDouble(out double number)?number:0;
 void UpdateCurrentVideo(string title,string url){CurrentVideoUrlText.Text=url??string.Empty;CurrentVideoUrlText.Visibility=string.IsNullOrWhiteSpace(url)?Visibility.Collapsed:Visibility.Visible;ToolTipService.SetToolTip(CurrentVideoUrlText,title);UpdatePlaybackHighlights(url);}
 /// <summary>
 /// Handled is always set, so no popup window opens; non-user requests are dropped silently and
 /// user requests go through the link check.
 /// </summary>
 void CoreWebView2_NewWindowRequested(CoreWebView2 sender,CoreWebView2NewWindowRequestedEventArgs args){
  args.Handled=true;if(!args.IsUserInitiated)return;
  if(Uri.TryCreate(args.Uri,UriKind.Absolute,out Uri? uri))_=OpenBrowserLinkAsync(uri,"browser_new_window");else LogInvalidBrowserLink("browser_new_window",args.Uri);
 }
 bool IsAllowed(Uri uri)=>ClientPolicy.IsNavigationAllowed(uri,_channels,_playlists,_playlistVideos.Values.SelectMany(items=>items),true);
 /// <summary>
 /// Links are ignored unless the user may navigate. With the allow list off, only http and https
 /// links open. Non-YouTube links are checked against the configured lists, and a blocked one is
 /// offered for an application.
 /// </summary>
 async Task OpenBrowserLinkAsync(Uri uri,string source="browser_link",string?pageTitle=null){
  if(!CanUserNavigate())return;DismissVideoApplication();
  string requestId=BeginPlaybackLog(source,uri.AbsoluteUri);
  if(!ClientPolicy.IsAllowListEnabled(_state)){if(uri.Scheme=="https"||uri.Scheme=="http")NavigateFromPageLink(uri,requestId,source);return;}
  // Each call increments the request counter, so the comparison after the await spots any newer
  // click.
  int request=++_playbackRequestVersion;
  if(!ClientPolicy.TryGetYoutubeVideoId(uri,out string videoId)){
   bool allowed=IsAllowed(uri);LogPlaybackEvent(allowed?"playback.allowed":"playback.blocked",requestId,source,uri.AbsoluteUri,allowed?"configured_link":"not_whitelisted");
   if(allowed)NavigateFromPageLink(uri,requestId,source);else{StatusText.Text="Blocked: this link is not in the whitelist";await OfferPageApplicationsAsync(uri,request,requestId,source);}
   return;
  }
  if(_api is null||_state.Whitelist is null){StatusText.Text="Bind this client to a whitelist before verifying videos";LogPlaybackEvent("playback.blocked",requestId,source,uri.AbsoluteUri,"device_not_bound");return;}
  // This snapshot is compared after the await; a changed whitelist, user, endpoint or current page
  // marks the result as superseded.
  Guid whitelistId=_state.Whitelist.Id;Guid?userId=_state.User?.Id;string endpoint=_state.EndpointUrl;string? origin=Browser.Source?.AbsoluteUri;
  StatusText.Text="Verifying the video channel and playlist…";
  // A context from the cached playlist items avoids the API call, and the log records which source
  // was used.
  try{var cachedContext=ClientPolicy.GetCachedYoutubeVideoContext(uri,_playlistVideos.Values.SelectMany(items=>items));LogPlaybackEvent("playback.verification_started",requestId,source,uri.AbsoluteUri,"checking_video_context",cachedContext,cachedContext is not null);var context=cachedContext??await _api.GetYoutubeVideoContextAsync(videoId,ClientPolicy.GetYoutubePlaylistId(uri),whitelistId,requestId);
   if(request!=_playbackRequestVersion||whitelistId!=_state.Whitelist?.Id||userId!=_state.User?.Id||endpoint!=_state.EndpointUrl||origin!=Browser.Source?.AbsoluteUri){LogPlaybackEvent("playback.cancelled",requestId,source,uri.AbsoluteUri,"superseded_request",context,cachedContext is not null);return;}
   // This only runs for a newly fetched context whose id matches and that has a channel. It is not
   // awaited, so navigation does not wait on saving the cache.
   if(cachedContext is null&&context.VideoId==videoId&&!string.IsNullOrWhiteSpace(context.ChannelId))CacheVerifiedVideoChannelAsync(context,whitelistId,userId);
   // The block reason separates a context that does not match the video or lacks a channel from
   // one that is valid but not allowed.
   bool allowed=ClientPolicy.IsYoutubeVideoContextAllowed(uri,context,_channels,_playlists,_playlistVideos.Values.SelectMany(items=>items));LogPlaybackEvent(allowed?"playback.allowed":"playback.blocked",requestId,source,uri.AbsoluteUri,allowed?"allowlist_match":context.VideoId!=videoId||string.IsNullOrWhiteSpace(context.ChannelId)?"invalid_video_context":"not_whitelisted",context,cachedContext is not null);
   // The closure lets the application offer check that the same request is still current before it
   // acts.
   if(allowed)NavigateFromPageLink(uri,requestId,source,context);
   else{StatusText.Text="Blocked: the video channel, playlist, and video ID are not in the whitelist";if(context.VideoId==videoId&&!string.IsNullOrWhiteSpace(context.ChannelId))await OfferVideoApplicationsAsync(uri,context,pageTitle,()=>request==_playbackRequestVersion&&whitelistId==_state.Whitelist?.Id&&endpoint==_state.EndpointUrl&&origin==Browser.Source?.AbsoluteUri);}
  }catch(Exception exception){if(request==_playbackRequestVersion){StatusText.Text=FriendlyMessage(exception,"The YouTube video could not be verified. The page was not opened.");LogPlaybackEvent("playback.blocked",requestId,source,uri.AbsoluteUri,"verification_failed");}else LogPlaybackEvent("playback.cancelled",requestId,source,uri.AbsoluteUri,"superseded_request");await AppLogger.WriteExceptionAsync("browser.video_verification_failed",exception,("requestId",requestId),("target",DiagnosticLogFormatter.SafeUrl(uri.AbsoluteUri)),("endpoint",AppLogger.DescribeEndpoint(endpoint)));}
 }
 /// <summary>
 /// Writes the channel onto every playlist item whose URL resolves to the same video id, so
 /// duplicates in several playlists all update. The cache is persisted only when at least one item
 /// changed, and save errors are only logged.
 /// </summary>
 async Task CacheVerifiedVideoChannelAsync(YoutubeVideoContext context,Guid whitelistId,Guid?userId){
  bool changed=false;
  foreach(VideoItem video in _playlistVideos.Values.SelectMany(items=>items))if(Uri.TryCreate(video.Url,UriKind.Absolute,out Uri? uri)&&ClientPolicy.TryGetYoutubeVideoId(uri,out string videoId)&&videoId==context.VideoId){video.ChannelId=context.ChannelId;changed=true;}
  if(!changed)return;
  try{await PersistContentCacheAsync(whitelistId,userId,_state.EndpointUrl);}catch(Exception ex){await AppLogger.WriteExceptionAsync("video.channel_cache_save_failed",ex);}
 }
 /// <summary>
 /// Increments the user navigation counter and makes a new request id that ties together the log
 /// entries of one click.
 /// </summary>
 string BeginPlaybackLog(string source,string target){_userNavigationVersion++;string requestId=Guid.NewGuid().ToString("N");LogPlaybackEvent("playback.clicked",requestId,source,target);return requestId;}
 /// <summary>
 /// A link that is not an absolute URI still counts as a user click and is logged as blocked with
 /// reason invalid_url.
 /// </summary>
 void LogInvalidBrowserLink(string source,string target){string requestId=BeginPlaybackLog(source,target);StatusText.Text="Blocked: invalid page address";LogPlaybackEvent("playback.blocked",requestId,source,target,"invalid_url");}
}
