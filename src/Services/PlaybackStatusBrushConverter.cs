/*
 * Turns a VideoPlaybackStatus into a brush for XAML bindings: orange while playing, lime green
 * once played, and slate gray for any other status or a non-status value.
 */
using GalveRel.Client.Models;
using Microsoft.UI;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace GalveRel.Client.Services;

public sealed class PlaybackStatusBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        var color = value is VideoPlaybackStatus status
            ? status switch
            {
                VideoPlaybackStatus.Playing => Colors.Orange,
                VideoPlaybackStatus.Played => Colors.LimeGreen,
                _ => Colors.SlateGray
            }
            : Colors.SlateGray;
        // A new brush is created on every conversion.
        return new SolidColorBrush(color);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        // The binding is one-way only; converting back throws.
        throw new NotSupportedException();
    }
}
