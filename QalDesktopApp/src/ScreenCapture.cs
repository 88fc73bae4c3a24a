/*
 * Copies a rectangle of the screen into a frozen WPF bitmap through GDI. It borrows the
 * whole-screen device context, blits the region into a compatible memory bitmap at the origin,
 * then converts that bitmap to a BitmapSource. VirtualScreenBounds supplies the rectangle spanning
 * all monitors for a full capture.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace QalDesktop.App;

internal static class ScreenCapture
{
    /// <summary>
    /// Raster operation code for a plain copy of the source pixels into the destination.
    /// </summary>
    private const int SourceCopy = 0x00CC0020;

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr window, IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr value);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(IntPtr destination, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int operation);

    /// <summary>
    /// The system parameters are doubles, and each cast to int truncates any fraction.
    /// </summary>
    public static System.Windows.Int32Rect VirtualScreenBounds => new(
        (int)System.Windows.SystemParameters.VirtualScreenLeft,
        (int)System.Windows.SystemParameters.VirtualScreenTop,
        (int)System.Windows.SystemParameters.VirtualScreenWidth,
        (int)System.Windows.SystemParameters.VirtualScreenHeight);

    public static BitmapSource Capture(System.Windows.Int32Rect region)
    {
        // A null window handle requests the device context for the entire screen. Region
        // coordinates are therefore screen coordinates, and they can be negative for monitors left
        // of or above the primary one.
        var screenDc = GetDC(IntPtr.Zero);
        if (screenDc == IntPtr.Zero)
            throw new InvalidOperationException(QalLocalization.T(
                "The screen could not be accessed for capture.",
                "Não foi possível acessar a tela para captura."));

        var memoryDc = CreateCompatibleDC(screenDc);
        var bitmap = CreateCompatibleBitmap(screenDc, region.Width, region.Height);
        var previous = SelectObject(memoryDc, bitmap);
        try
        {
            // The region's corner is read from the screen, and destination 0,0 places it at the
            // bitmap's top-left.
            if (!BitBlt(memoryDc, 0, 0, region.Width, region.Height, screenDc, region.X, region.Y, SourceCopy))
                throw new InvalidOperationException("A captura de tela do Windows falhou.");

            var image = Imaging.CreateBitmapSourceFromHBitmap(
                bitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image read-only and usable from other threads.
            image.Freeze();
            return image;
        }
        finally
        {
            // The original object is reselected before the bitmap is deleted, because GDI must not
            // delete a bitmap that is still selected into a DC.
            SelectObject(memoryDc, previous);
            DeleteObject(bitmap);
            DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }
}
