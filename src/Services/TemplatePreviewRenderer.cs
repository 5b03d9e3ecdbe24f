/*
 * Renders a label template to a frozen bitmap for a preview card. The shared label renderer draws
 * the label in its own device-independent units, then die-cut, cutout and perforation guides are
 * drawn over it in millimetres, both scaled by the same display factor so they line up. Render
 * picks the scale, sizes the bitmap and returns null on any failure. DrawGuides relies on the
 * caller's millimetre transform and on a pen width already converted to one bitmap pixel.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Rendering;

namespace Bratedex.LabelStudio.Services;

/// <summary>
/// Renders a template to a bitmap for the device library's selection preview
/// card: the label itself (shared <see cref="LabelRenderer"/>) with the
/// die-cut / perforation guides of the Media tab drawn over it. Uniform,
/// centred scale.
/// </summary>
public static class TemplatePreviewRenderer
{
    private static readonly Color DieColour  = Color.FromArgb(158, 0xE6, 0x00, 0x8C);
    private static readonly Color PerfColour = Color.FromArgb(158, 0x2E, 0x74, 0xC8);

    /// <summary>
    /// Default pixel density cap of the fitted preview: the card fits the whole
    /// label and caps the result.
    /// </summary>
    private const double MaxPxPerMm = 2.2;

    /// <summary>Supersampling factor — rendered above display size for crisp text (the card downsamples).</summary>
    private const int SuperSample = 2;

    /// <summary>
    /// <paramref name="maxPxPerMm"/> caps the display density (never below 0.2 px/mm),
    /// so callers that show many cards can keep each bitmap small.
    /// </summary>
    public static ImageSource? Render(LabelTemplate template, double maxW, double maxH,
        bool withGuides = true, MergeContext? ctx = null, double maxPxPerMm = MaxPxPerMm)
    {
        try
        {
            var w = template.Media.WidthMm;
            var h = template.Media.HeightMm;
            if (w <= 0 || h <= 0) return null;

            // Worked example: a 100×50 mm label in a 300×200 box fits at min(3, 4) = 3 px/mm,
            // which the 2.2 cap lowers to 2.2. pxPerMm is then 4.4 and the bitmap 440×220 pixels.
            // The 0.2 floor limits only the cap, not the fitted scale.
            var displayScale = Math.Min(Math.Min(maxW / w, maxH / h), Math.Max(0.2, maxPxPerMm)); // display px per mm
            var pxPerMm      = displayScale * SuperSample;  // render density, uniform along both axes
            var dius = displayScale / Units.MmToDiu(1);     // DIU → display units (192 DPI doubles them)

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(dius, dius));   // DIU → render pixels
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, Units.MmToDiu(w), Units.MmToDiu(h)));
                LabelRenderer.RenderLabel(dc, template, ctx, clipToDie: true);
                dc.Pop();

                if (withGuides)
                {
                    dc.PushTransform(new ScaleTransform(displayScale, displayScale));  // mm → render pixels
                    // The pen width of 1/pxPerMm mm becomes displayScale/pxPerMm = 0.5 units under
                    // this transform, which at 192 DPI is one bitmap pixel at any scale.
                    DrawGuides(dc, template.Media, 1.0 / pxPerMm);
                    dc.Pop();
                }
            }

            // 192 DPI → 1 DIU = 1/96 inch = 2 pixels: pixels ↔ mm link with 2×SuperSample.
            var bmp = new RenderTargetBitmap(Math.Max(1, (int)(w * pxPerMm)), Math.Max(1, (int)(h * pxPerMm)), 192, 192, PixelFormats.Pbgra32);
            bmp.Render(dv);
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            // Any exception becomes null, the same result as a non-positive label size, so callers
            // handle a single empty-preview case.
            return null;
        }
    }

    private static void DrawGuides(DrawingContext dc, MediaDefinition media, double penMm)
    {
        var die = new Pen(new SolidColorBrush(DieColour), penMm) { DashStyle = new DashStyle([4, 3], 0) };
        var perf = new Pen(new SolidColorBrush(PerfColour), penMm) { DashStyle = new DashStyle([6, 2, 1, 2], 0) };
        die.Freeze();
        perf.Freeze();

        foreach (var y in media.HorizontalPerforationsMm)
            dc.DrawLine(perf, new Point(0, y), new Point(media.WidthMm, y));
        foreach (var x in media.VerticalPerforationsMm)
            dc.DrawLine(perf, new Point(x, 0), new Point(x, media.HeightMm));

        foreach (var c in media.MultiCutsMm.Concat(media.CutoutsMm).Concat(media.OpenCutsMm))
        {
            // Without path data a cut needs both width and height positive. With path data it is
            // skipped only when both are non-positive, since the path itself carries the shape.
            if (string.IsNullOrWhiteSpace(c.PathData) ? c.WidthMm <= 0 || c.HeightMm <= 0 : c.WidthMm <= 0 && c.HeightMm <= 0) continue;
            if (!string.IsNullOrWhiteSpace(c.PathData))
            {
                try
                {
                    // Clone gives a modifiable copy so the Transform can be set; the path
                    // coordinates are taken as relative to the cut's X/Y.
                    var path = Geometry.Parse(c.PathData).Clone();
                    path.Transform = new TranslateTransform(c.XMm, c.YMm);
                    dc.DrawGeometry(null, die, path);
                    continue;
                }
                catch { /* unparseable path data → fall back to the bounding box */ }
            }
            // Reached for plain cuts and for path data that failed to parse, so an unparseable cut
            // still shows its bounding box.
            dc.DrawRoundedRectangle(null, die, new Rect(c.XMm, c.YMm, c.WidthMm, c.HeightMm), c.CornerRadiusMm, c.CornerRadiusMm);
        }

        if (!media.IsDoubleCut) return;

        // Inner size is clamped to the label, and a missing inner X/Y centres the inner cut: a 40
        // mm inner width on a 60 mm label starts at (60 − 40) / 2 = 10 mm.
        var innerW = Math.Min(media.InnerWidthMm, media.WidthMm);
        var innerH = Math.Min(media.InnerHeightMm, media.HeightMm);
        var innerX = media.InnerXMm ?? (media.WidthMm - innerW) / 2;
        var innerY = media.InnerYMm ?? (media.HeightMm - innerH) / 2;
        switch (media.InnerShape)
        {
            case MediaShape.Ellipse:
            case MediaShape.Circle:
                dc.DrawEllipse(null, die, new Point(innerX + innerW / 2, innerY + innerH / 2), innerW / 2, innerH / 2);
                break;
            case MediaShape.Custom:
                if (!string.IsNullOrWhiteSpace(media.InnerPathData))
                    try { dc.DrawGeometry(null, die, Geometry.Parse(media.InnerPathData)); } catch { }
                break;
            default:
                dc.DrawRoundedRectangle(null, die, new Rect(innerX, innerY, innerW, innerH),
                    media.InnerCornerRadiusMm, media.InnerCornerRadiusMm);
                break;
        }
    }
}
