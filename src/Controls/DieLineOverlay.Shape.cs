/*
 * Builds and draws the geometry for the safe-area guide, the top and bottom bands, and the outer
 * cut with its shaded backing, as helpers that OnRender calls. The safe area follows the inner
 * label shape when one is set and the outer media outline otherwise. All sizes arrive in
 * millimetres and are converted with Units.MmToDiu before any geometry is built.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Rendering;

namespace Bratedex.LabelStudio.Controls;

public partial class DieLineOverlay
{
    // Safe (keep-out) area guide: dark-green dash inside the cut.
    static void DrawSafeArea(DrawingContext dc, MediaDefinition media)
    {
        var inset = Units.MmToDiu(media.SafeAreaMm);
        // A zero or negative safe margin draws no guide.
        if (inset <= 0) return;

        // A Custom inner shape makes BuildInnerOffsetGeometry return null, so no safe-area guide
        // is drawn for it rather than falling back to the outer outline.
        var geom = media.InnerShape is not MediaShape.None
            ? BuildInnerOffsetGeometry(media, inset, inset: true)
            : BuildOuterInsetGeometry(media, inset);
        if (geom is null) return;

        dc.DrawGeometry(null, HaloPen, geom);
        dc.DrawGeometry(null, SafePen, geom);
    }

    static Geometry? BuildOuterInsetGeometry(MediaDefinition media, double inset)
    {
        double w = Units.MmToDiu(media.WidthMm), h = Units.MmToDiu(media.HeightMm);
        // Null when the inset leaves no positive width or height inside the media.
        if (w - 2 * inset <= 0 || h - 2 * inset <= 0) return null;
        // Any shape other than Rect is treated as an ellipse. Subtracting the inset from the
        // corner radius keeps the inner curve parallel to the cut: a 3 mm radius with a 2 mm inset
        // leaves 1 mm, and it never goes below zero.
        Geometry g = media.Shape == MediaShape.Rectangle
            ? new RectangleGeometry(new Rect(inset, inset, w - 2 * inset, h - 2 * inset),
                Math.Max(0, Units.MmToDiu(media.CornerRadiusMm) - inset), Math.Max(0, Units.MmToDiu(media.CornerRadiusMm) - inset))
            : new EllipseGeometry(new Point(w / 2, h / 2), w / 2 - inset, h / 2 - inset);
        g.Freeze();
        return g;
    }

    // Inner label silhouette moved inward (inset) or outward by the offset; null when there is no simple inner shape.
    static Geometry? BuildInnerOffsetGeometry(MediaDefinition media, double offset, bool inset)
    {
        if (media.InnerShape is MediaShape.None or MediaShape.Custom) return null;

        double d = Math.Abs(offset);
        double innerW = Math.Min(media.InnerWidthMm, media.WidthMm);
        double innerH = Math.Min(media.InnerHeightMm, media.HeightMm);
        double ix = media.InnerXMm ?? (media.WidthMm - innerW) / 2;
        double iy = media.InnerYMm ?? (media.HeightMm - innerH) / 2;
        // sign +1 shrinks the box on every side and −1 grows it: a 30 mm wide shape offset by 2 mm
        // becomes 26 mm wide when inset and 34 mm when outset.
        double sign = inset ? 1 : -1;
        double x = Units.MmToDiu(ix) + sign * d, y = Units.MmToDiu(iy) + sign * d;
        double w = Units.MmToDiu(innerW) - 2 * sign * d, h = Units.MmToDiu(innerH) - 2 * sign * d;
        if (w <= 0 || h <= 0) return null;

        Geometry g;
        if (media.InnerShape is MediaShape.Ellipse or MediaShape.Circle)
        {
            g = new EllipseGeometry(new Point(x + w / 2, y + h / 2), w / 2, h / 2);
        }
        else
        {
            // The radius shrinks with an inset and grows with an outset, clamped at zero.
            double r = Math.Max(0, Units.MmToDiu(media.InnerCornerRadiusMm) - sign * d);
            g = new RectangleGeometry(new Rect(x, y, w, h), r, r);
        }
        g.Freeze();
        return g;
    }

    // Branding bands (top / bottom strips), light-green with a vivid-green boundary line.
    static void DrawBrandingBands(DrawingContext dc, MediaDefinition media)
    {
        double w = Units.MmToDiu(media.WidthMm), h = Units.MmToDiu(media.HeightMm);

        double topH = Units.MmToDiu(media.TopBandMm);
        // A band is drawn only when it is more than 0.5 units tall and shorter than the whole
        // media.
        if (topH > 0.5 && topH < h)
        {
            dc.DrawRectangle(BandBrush, null, new Rect(0, 0, w, topH));
            dc.DrawLine(HaloPen, new Point(0, topH), new Point(w, topH));
            dc.DrawLine(BandPen, new Point(0, topH), new Point(w, topH));
        }

        double botH = Units.MmToDiu(media.BottomBandMm);
        if (botH > 0.5 && botH < h)
        {
            dc.DrawRectangle(BandBrush, null, new Rect(0, h - botH, w, botH));
            dc.DrawLine(HaloPen, new Point(0, h - botH), new Point(w, h - botH));
            dc.DrawLine(BandPen, new Point(0, h - botH), new Point(w, h - botH));
        }
    }

    static void DrawOuterDie(DrawingContext dc, MediaDefinition media)
    {
        // The outline comes from LabelRenderer, so this guide follows the same cut shape the
        // preview renderer uses; null means no outer guide is drawn.
        var outer = LabelRenderer.BuildOuterDieGeometry(media);
        if (outer is null) return; // no die guide to draw

        var bounds = new RectangleGeometry(new Rect(0, 0, Units.MmToDiu(media.WidthMm), Units.MmToDiu(media.HeightMm)));
        // Excluding the cut from the full media rectangle leaves only the backing outside the
        // label shape to be shaded.
        var fill = new CombinedGeometry(GeometryCombineMode.Exclude, bounds, outer);

        dc.DrawGeometry(LinerBrush, null, fill);
        dc.DrawGeometry(null, HaloPen, outer);
        dc.DrawGeometry(null, DiePen, outer);
    }
}
