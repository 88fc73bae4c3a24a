using System.Windows;

namespace QalDesktop.App;

/// <summary>
/// Keeps windows inside SystemParameters.WorkArea. Before a window is first shown its actual size
/// is 0, so the declared Width/Height is used; a size still unknown (NaN, as a SizeToContent height)
/// leaves that direction alone.
/// </summary>
internal static class MonitorPlacement
{
    /// <summary>
    /// Moves the window back inside the work area as far as its size allows; a window larger than
    /// the area keeps its left/top edge on screen.
    /// </summary>
    public static void ClampToWorkArea(Window window)
    {
        var area = SystemParameters.WorkArea;
        var width = KnownSize(window.ActualWidth, window.Width);
        var height = KnownSize(window.ActualHeight, window.Height);
        if (!double.IsNaN(width)) window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - width));
        if (!double.IsNaN(height)) window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - height));
    }

    /// <summary>
    /// Puts the window gap pixels to the left of source when it fits in the work area, otherwise to
    /// its right, top-aligned with source, then clamps it.
    /// </summary>
    public static void PlaceAdjacent(Window window, Window source, double gap)
    {
        var area = SystemParameters.WorkArea;
        var width = KnownSize(window.ActualWidth, window.Width);
        var left = source.Left - gap - (double.IsNaN(width) ? 0 : width);
        window.Left = left >= area.Left ? left : source.Left + KnownSize(source.ActualWidth, source.Width) + gap;
        window.Top = source.Top;
        ClampToWorkArea(window);
    }

    private static double KnownSize(double actual, double declared) => actual > 0 ? actual : declared;
}
