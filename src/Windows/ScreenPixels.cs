/*
 * Converts between WPF's device-independent units and the screen pixels that region capture and
 * the host's overlap checks use, with the DPI of the given window.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace VeldaRex;

public static class ScreenPixels
{
    /// <summary>The window's bounds in screen pixels.</summary>
    public static System.Drawing.Rectangle Of(Window window)
    {
        var dpi = VisualTreeHelper.GetDpi(window);
        return new System.Drawing.Rectangle(
            (int)Math.Round(window.Left * dpi.DpiScaleX), (int)Math.Round(window.Top * dpi.DpiScaleY),
            (int)Math.Round(window.ActualWidth * dpi.DpiScaleX), (int)Math.Round(window.ActualHeight * dpi.DpiScaleY));
    }

    /// <summary>
    /// Shows the window just below the region, or above it when there is no room below, kept
    /// inside the work area.
    /// </summary>
    public static void PlaceNear(Window window, System.Drawing.Rectangle region)
    {
        new WindowInteropHelper(window).EnsureHandle();
        var dpi = VisualTreeHelper.GetDpi(window);
        if (!window.IsVisible) window.Show();
        window.UpdateLayout();
        var area = SystemParameters.WorkArea;
        var left = region.Left / dpi.DpiScaleX;
        var top = region.Bottom / dpi.DpiScaleY + 8;
        if (top + window.ActualHeight > area.Bottom) top = region.Top / dpi.DpiScaleY - window.ActualHeight - 8;
        window.Left = Math.Max(area.Left, Math.Min(left, area.Right - window.ActualWidth));
        window.Top = Math.Max(area.Top, Math.Min(top, area.Bottom - window.ActualHeight));
    }
}
