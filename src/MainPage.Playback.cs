/*
 * Moves the embedded player to the next or previous video by running a script in the WebView2
 * page.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.Web.WebView2.Core;
using GalveRel.Client.Services;
using Windows.System;
using Windows.UI.Core;

namespace GalveRel.Client;

public sealed partial class MainPage
{
    private async Task PlayNextVideoAsync(bool next)
    {
        // Optional chaining makes the script do nothing when the player or method is missing;
        // script errors are logged and not rethrown.
        try { if (Browser.CoreWebView2 is not null) await Browser.CoreWebView2.ExecuteScriptAsync(next ? "document.getElementById('movie_player')?.nextVideo?.();" : "document.getElementById('movie_player')?.previousVideo?.();"); }
        catch (Exception error) { await AppLogger.WriteExceptionAsync("playback.player_navigation_failed", error); }
    }
}
