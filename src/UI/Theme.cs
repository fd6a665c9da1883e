/*
 * The colours of the windows that are built in code, given as "#RRGGBB".
 */
using System.Windows.Media;

namespace FileSyncApp.UI;

public static class Theme
{
    public static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
