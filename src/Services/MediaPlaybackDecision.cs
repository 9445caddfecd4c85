/*
 * Enumerates the playback states a decision can take. None is listed first, so it is the enum's
 * default zero value.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using GalveRel.Client.Models;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace GalveRel.Client.Services;

public enum MediaPlaybackDecision
{
    None,
    Playing,
    Paused,
    Completed,
    Failed,
    Stalled
}
