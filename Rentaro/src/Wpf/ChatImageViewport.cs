using System;
using System.Windows;

namespace Rentaro.Wpf;

/// Pure pan and zoom math for a chat image shown inside a clipped viewport.
/// The unzoomed image is scaled with its aspect intact and centered in the
/// viewport. Panning is clamped so the image fills the viewport; if the image
/// is smaller than the viewport on an axis it stays centered on that axis.
/// Coordinates are in device-independent pixels.
internal sealed class ChatImageViewport
{
    public Size NaturalSize { get; private set; }
    public Size ViewportSize { get; private set; }

    /// The viewport coordinate where the image's natural (0, 0) pixel is.
    public Vector Offset { get; private set; }
    public double Scale { get; private set; } = 1;

    /// True while the image is showing fit-to-viewport.
    public bool IsFit { get; private set; } = true;

    public void Configure(Size natural, Size viewport, bool reset = false)
    {
        natural = Normalize(natural);
        viewport = Normalize(viewport);

        var oldNatural = NaturalSize;
        var oldCenter = Center(ViewportSize);
        // Captures the image pixel under the old viewport center before the sizes are overwritten,
        // so the same pixel can be recentered after the change.
        var centerPixel = new Point(
            (oldCenter.X - Offset.X) / Scale,
            (oldCenter.Y - Offset.Y) / Scale);

        NaturalSize = natural;
        ViewportSize = viewport;

        // Without area on either size there is nothing to map, and dividing by the old size would
        // fail.
        if (reset || IsFit || !HasArea(oldNatural) || !HasArea(natural))
        {
            Fit();
            return;
        }

        if (oldNatural != natural)
        {
            // Maps that pixel proportionally onto the new natural size. For example, x = 50 in a
            // 100-wide image becomes x = 200 in a 400-wide one.
            centerPixel = new Point(
                centerPixel.X / oldNatural.Width * natural.Width,
                centerPixel.Y / oldNatural.Height * natural.Height);
        }

        var newCenter = Center(viewport);
        Offset = new Vector(
            newCenter.X - centerPixel.X * Scale,
            newCenter.Y - centerPixel.Y * Scale);
        ClampOffset();
    }

    public void Fit()
    {
        IsFit = true;
        Scale = FitScale();
        CenterImage();
    }

    public void ActualSize()
    {
        Scale = 1;
        IsFit = false;
        CenterImage();
    }

    public void Zoom(double factor, Point cursor)
    {
        if (!HasArea(NaturalSize) || !HasArea(ViewportSize) || !double.IsFinite(factor) || factor <= 0)
        {
            return;
        }

        if (!double.IsFinite(cursor.X) || !double.IsFinite(cursor.Y))
        {
            cursor = Center(ViewportSize);
        }

        // The lower bound takes the smaller of 0.05 and the fit scale, so zooming out can always
        // reach fit, even for very large images. The upper bound is 16.
        var nextScale = Math.Clamp(Scale * factor, Math.Min(0.05, FitScale()), 16);
        if (nextScale == Scale)
        {
            return;
        }

        // Scaling the cursor-to-offset distance keeps the pixel under the cursor fixed. With the
        // cursor at 100, offset 0 and scale 1→2, the offset becomes -100.
        var ratio = nextScale / Scale;
        Offset = new Vector(
            cursor.X - (cursor.X - Offset.X) * ratio,
            cursor.Y - (cursor.Y - Offset.Y) * ratio);
        Scale = nextScale;
        IsFit = false;
        ClampOffset();
    }

    /// Moves the image by the given delta; a positive y moves the image down.
    public void Pan(Vector delta)
    {
        if (!HasArea(NaturalSize) || !double.IsFinite(delta.X) || !double.IsFinite(delta.Y))
        {
            return;
        }

        var before = Offset;
        Offset += delta;
        ClampOffset();
        // Fit is cleared only when the pan actually moved the image, so later resizes still refit.
        if (Offset != before)
        {
            IsFit = false;
        }
    }

    private void CenterImage()
    {
        Offset = new Vector(
            (ViewportSize.Width - NaturalSize.Width * Scale) / 2,
            (ViewportSize.Height - NaturalSize.Height * Scale) / 2);
        ClampOffset();
    }

    /// Keeps each axis flush to the edge when the image exceeds the viewport,
    /// or centers it when the image is smaller.
    private void ClampOffset()
    {
        // Example: a 300-wide image in a 200-wide viewport keeps its offset within [-100, 0].
        double Axis(double offset, double image, double viewport)
            => image <= viewport
                ? (viewport - image) / 2
                : Math.Clamp(offset, viewport - image, 0);

        Offset = new Vector(
            Axis(Offset.X, NaturalSize.Width * Scale, ViewportSize.Width),
            Axis(Offset.Y, NaturalSize.Height * Scale, ViewportSize.Height));
    }

    private static Point Center(Size size) => new(size.Width / 2, size.Height / 2);

    private double FitScale()
    {
        var scale = HasArea(NaturalSize) && HasArea(ViewportSize)
            ? Math.Min(1, Math.Min(ViewportSize.Width / NaturalSize.Width,
                ViewportSize.Height / NaturalSize.Height))
            : 1;
        return double.IsFinite(scale) && scale > 0 ? scale : 1;
    }

    private static bool HasArea(Size size) => size.Width > 0 && size.Height > 0;

    /// <summary>
    /// Empty or non-finite sizes become zero, so HasArea rejects them.
    /// </summary>
    private static Size Normalize(Size size)
        => size.IsEmpty || !double.IsFinite(size.Width) || !double.IsFinite(size.Height)
            ? default
            : size;
}
