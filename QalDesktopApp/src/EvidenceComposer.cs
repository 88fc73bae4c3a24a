/*
 * Draws a two-tone frame around a selected screen element on a captured bitmap and cuts a crop
 * around it. Both methods first clip the element to the capture with Intersect. They then map
 * screen coordinates to bitmap pixels by subtracting the capture origin and scaling by the bitmap
 * size over the capture size, so a capture taken at a different pixel density still lines up.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QalDesktop.Core;

namespace QalDesktop.App;

internal static class EvidenceComposer
{
    public static BitmapSource MarkSelectedElement(BitmapSource clean, Int32Rect captureBounds, ScreenRectangle selected)
    {
        var visible = Intersect(captureBounds, selected);
        // When the element lies wholly outside the capture, the unmarked bitmap itself is
        // returned.
        if (visible.Width <= 0 || visible.Height <= 0)
            return clean;

        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawImage(clean, new Rect(0, 0, clean.PixelWidth, clean.PixelHeight));
            // For example, a 1920-wide capture stored in 3840 pixels gives a scale of 2, so screen
            // x 1000 with capture X 0 maps to pixel 2000; Max(1) guards against an empty capture.
            var scaleX = (double)clean.PixelWidth / Math.Max(1, captureBounds.Width);
            var scaleY = (double)clean.PixelHeight / Math.Max(1, captureBounds.Height);
            var rect = new Rect(
                (visible.X - captureBounds.X) * scaleX,
                (visible.Y - captureBounds.Y) * scaleY,
                visible.Width * scaleX,
                visible.Height * scaleY);
            // Both pens are centred on the same edge, so the 4-wide red line leaves a 2-pixel dark
            // border on each side for contrast.
            var outer = new Pen(new SolidColorBrush(Color.FromArgb(190, 0, 0, 0)), 8);
            var inner = new Pen(new SolidColorBrush(Color.FromRgb(255, 77, 94)), 4);
            drawing.DrawRectangle(null, outer, rect);
            drawing.DrawRectangle(null, inner, rect);
        }

        // Rendered at 96 DPI, where one drawing unit is one pixel, so the pixel-sized drawing above
        // fills the bitmap exactly whatever the capture's DPI.
        var output = new RenderTargetBitmap(
            clean.PixelWidth,
            clean.PixelHeight,
            96,
            96,
            PixelFormats.Pbgra32);
        output.Render(visual);
        output.Freeze();
        return output;
    }

    public static BitmapSource? CreateSmartCrop(BitmapSource marked, Int32Rect captureBounds, ScreenRectangle selected)
    {
        // The margin is at least 120 pixels sideways and 100 vertically; a 300×40 element gets
        // margins of 150 and 100, giving a 600×240 region before clipping.
        var horizontal = Math.Max(120, selected.Width / 2);
        var vertical = Math.Max(100, selected.Height);
        var expanded = new ScreenRectangle(
            selected.X - horizontal,
            selected.Y - vertical,
            selected.Width + horizontal * 2,
            selected.Height + vertical * 2);
        var visible = Intersect(captureBounds, expanded);
        // Returns null when the clipped region is one pixel or less in either direction.
        if (visible.Width <= 1 || visible.Height <= 1)
            return null;

        var scaleX = (double)marked.PixelWidth / Math.Max(1, captureBounds.Width);
        var scaleY = (double)marked.PixelHeight / Math.Max(1, captureBounds.Height);
        var cropRect = new Int32Rect(
            Math.Max(0, (int)Math.Round((visible.X - captureBounds.X) * scaleX)),
            Math.Max(0, (int)Math.Round((visible.Y - captureBounds.Y) * scaleY)),
            Math.Max(1, (int)Math.Round(visible.Width * scaleX)),
            Math.Max(1, (int)Math.Round(visible.Height * scaleY)));
        // Rounding can push the rectangle one pixel past the bitmap edge, so it is trimmed to keep
        // CroppedBitmap inside its source.
        cropRect.Width = Math.Min(cropRect.Width, marked.PixelWidth - cropRect.X);
        cropRect.Height = Math.Min(cropRect.Height, marked.PixelHeight - cropRect.Y);
        var crop = new CroppedBitmap(marked, cropRect);
        crop.Freeze();
        return crop;
    }

    private static ScreenRectangle Intersect(Int32Rect capture, ScreenRectangle selected)
    {
        var left = Math.Max(capture.X, selected.X);
        var top = Math.Max(capture.Y, selected.Y);
        var right = Math.Min(capture.X + capture.Width, selected.X + selected.Width);
        var bottom = Math.Min(capture.Y + capture.Height, selected.Y + selected.Height);
        // Rectangles that do not overlap give zero width or height rather than a negative one.
        return new ScreenRectangle(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }
}
