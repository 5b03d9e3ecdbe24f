/*
 * Draws non-interactive guide marks for a MediaDefinition over the label preview. Setting Media
 * subscribes to its PropertyChanged so any edit to the media repaints the layer, and unsubscribes
 * the previous media so it stops triggering repaints. OnRender paints in a fixed order: backing
 * shade and outer cut, safe area, bands, fold and perforation lines, punched holes, and finally
 * the double-cut inner outline. Every guide is stroked twice, first with a wider translucent white
 * halo and then with the thin coloured pen, so the halo shows as a light border on both sides of
 * the dash.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Rendering;

namespace Bratedex.LabelStudio.Controls;

public partial class DieLineOverlay : FrameworkElement
{
    // Shape cut → hot pink. Fold/perforation lines → muted sky blue (two-tone).
    static readonly Pen DiePen = new(new SolidColorBrush(Color.FromRgb(230, 0, 140)), 1.0)
        { DashStyle = new DashStyle(new[] { 4.0, 3.0 }, 0) };
    /// <summary>
    /// The dash array is measured in pen widths, so at 1.0 thickness this gives a long dash, gap,
    /// dot, gap pattern that tells perforations apart from the plain dashed cut line.
    /// </summary>
    static readonly Pen PerforationPen = new(new SolidColorBrush(Color.FromRgb(46, 116, 200)), 1.0)
        { DashStyle = new DashStyle(new[] { 6.0, 2.0, 1.0, 2.0 }, 0) };
    // White halo under every guide so it pops on the light liner background.
    static readonly Pen HaloPen = new(new SolidColorBrush(Color.FromArgb(176, 255, 255, 255)), 2.4);
    // Matches the preview's bluish-whitish liner.
    static readonly Brush LinerBrush = new SolidColorBrush(Color.FromArgb(166, 236, 238, 242));
    // Safe (keep-out) area guide = dark green dash.
    static readonly Pen SafePen = new(new SolidColorBrush(Color.FromRgb(59, 165, 93)), 1.0)
        { DashStyle = new DashStyle(new[] { 2.0, 3.0 }, 0) };
    // E-band / branding band guide = yellowish-green dash.
    static readonly Pen BandPen = new(new SolidColorBrush(Color.FromRgb(141, 198, 63)), 0.8)
        { DashStyle = new DashStyle(new[] { 5.0, 3.0 }, 0) };
    static readonly Brush BandBrush = new SolidColorBrush(Color.FromArgb(30, 141, 198, 63));

    static DieLineOverlay()
    {
        // Freezing makes the shared static pens and brushes read-only, so every overlay instance
        // can reuse them without WPF tracking changes on them.
        DiePen.Freeze(); PerforationPen.Freeze(); HaloPen.Freeze(); LinerBrush.Freeze();
        SafePen.Freeze(); BandPen.Freeze(); BandBrush.Freeze();
    }

    /// <summary>
    /// AffectsRender only repaints when a different media object is assigned; OnMediaChanged adds
    /// the PropertyChanged hook that repaints on edits made to the same object.
    /// </summary>
    public static readonly DependencyProperty MediaProperty =
        DependencyProperty.Register(nameof(Media), typeof(MediaDefinition), typeof(DieLineOverlay),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnMediaChanged));

    public MediaDefinition? Media
    {
        get => (MediaDefinition?)GetValue(MediaProperty);
        set => SetValue(MediaProperty, value);
    }

    /// <summary>
    /// The overlay ignores the mouse, so clicks and hovers reach the preview beneath it.
    /// </summary>
    public DieLineOverlay() => IsHitTestVisible = false;

    static void OnMediaChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (DieLineOverlay)d;
        // Without unhooking, the old media would keep a reference to this overlay and go on
        // repainting it after it has been replaced.
        if (e.OldValue is MediaDefinition oldMedia) oldMedia.PropertyChanged -= self.OnMediaPropertyChanged;
        if (e.NewValue is MediaDefinition newMedia) newMedia.PropertyChanged += self.OnMediaPropertyChanged;
        self.InvalidateVisual();
    }

    void OnMediaPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        // With no media assigned the layer stays empty.
        if (Media is null) return;

        DrawOuterDie(dc, Media);
        DrawSafeArea(dc, Media);
        DrawBrandingBands(dc, Media);
        DrawPerforations(dc, Media);
        DrawCutouts(dc, Media); // finger-holes / slots / punched notches

        // Double-cut media paints the inner label silhouettes on top of everything else.
        if (Media.IsDoubleCut)
        {
            // Null comes back for a custom inner shape whose path is blank or cannot be parsed,
            // and then no inner outline is drawn.
            var inner = BuildInnerDieGeometry(Media);
            if (inner is not null)
            {
                dc.DrawGeometry(null, HaloPen, inner);
                dc.DrawGeometry(null, DiePen, inner);
            }
        }
    }

    static void DrawCutouts(DrawingContext dc, MediaDefinition media)
    {
        foreach (var c in media.MultiCutsMm) DrawCut(dc, c);     // inner label punches (drawn here too)
        foreach (var c in media.CutoutsMm) DrawCut(dc, c); // generic punched holes
        foreach (var c in media.OpenCutsMm) DrawCut(dc, c);
    }

    static void DrawCut(DrawingContext dc, CutoutMm c)
    {
        // A cut is skipped when it has path data but neither a positive width nor a positive
        // height, or when it has no path data and either size is zero or negative; for example a
        // rectangle-only cut of 10 by 0 mm is never drawn.
        if ((!string.IsNullOrWhiteSpace(c.PathData) && c.WidthMm <= 0 && c.HeightMm <= 0) || (string.IsNullOrWhiteSpace(c.PathData) && (c.WidthMm <= 0 || c.HeightMm <= 0))) return;

        if (!string.IsNullOrWhiteSpace(c.PathData))
        {
            try
            {
                var geom = Geometry.Parse(c.PathData).Clone();
                // Scaling comes before translating, so path coordinates are millimetres relative
                // to the cut's origin: a path point at (2, 0) with XMm 10 lands at MmToDiu(1)·2 +
                // MmToDiu(10) across.
                geom.Transform = new TransformGroup
                {
                    Children =
                    {
                        new ScaleTransform(Units.MmToDiu(1), Units.MmToDiu(1)),
                        new TranslateTransform(Units.MmToDiu(c.XMm), Units.MmToDiu(c.YMm)),
                    },
                };
                geom.Freeze();
                dc.DrawGeometry(null, HaloPen, geom);
                dc.DrawGeometry(null, DiePen, geom);
                return;
            }
            catch { /* fall through to the rect */ }
        }

        // Reached both for cuts without path data and when parsing the path threw, so a bad path
        // still shows the cut's box.
        var rect = new Rect(Units.MmToDiu(c.XMm), Units.MmToDiu(c.YMm), Units.MmToDiu(c.WidthMm), Units.MmToDiu(c.HeightMm));

        // The same radius is used on both axes, so corners are circular arcs.
        double r = Units.MmToDiu(c.CornerRadiusMm);
        dc.DrawRoundedRectangle(null, HaloPen, rect, r, r);
        dc.DrawRoundedRectangle(null, DiePen, rect, r, r);
    }

    /// <summary>Geometry of the inner (multi-sheet) label silhouette(s) — the DoubleCut pattern. Returns null for a
    /// custom inner shape without path data or with path data that can't be parsed.</summary>
    static Geometry? BuildInnerDieGeometry(MediaDefinition media)
    {
        // A custom inner shape is drawn from its own path only, in the path's own coordinates with
        // no position offset applied.
        if (media.InnerShape == MediaShape.Custom)
        {
            if (string.IsNullOrWhiteSpace(media.InnerPathData)) return null;
            try
            {
                var g = Geometry.Parse(media.InnerPathData).Clone();
                // The path is authored in millimetres.
                g.Transform = new ScaleTransform(Units.MmToDiu(1), Units.MmToDiu(1));
                g.Freeze();
                return g;
            }
            catch { return null; }
        }

        // Inner sizes are capped at the media size, and a missing position centres the shape:
        // media 50 mm wide with inner width 30 and no InnerXMm gives ix = (50 − 30) / 2 = 10.
        double innerW = Math.Min(media.InnerWidthMm, media.WidthMm);
        double innerH = Math.Min(media.InnerHeightMm, media.HeightMm);
        double ix = media.InnerXMm ?? (media.WidthMm - innerW) / 2;
        double iy = media.InnerYMm ?? (media.HeightMm - innerH) / 2;
        double ixD = Units.MmToDiu(ix), iyD = Units.MmToDiu(iy), iwD = Units.MmToDiu(innerW), ihD = Units.MmToDiu(innerH);
        // Oval and Circle both become an ellipse fitted to the inner box, so a Circle with unequal
        // width and height is drawn as an oval.
        Geometry g2 = media.InnerShape is MediaShape.Ellipse or MediaShape.Circle
            ? new EllipseGeometry(new Point(ixD + iwD / 2, iyD + ihD / 2), iwD / 2, ihD / 2)
            : new RectangleGeometry(new Rect(ixD, iyD, iwD, ihD), radiusX: Units.MmToDiu(media.InnerCornerRadiusMm), radiusY: Units.MmToDiu(media.InnerCornerRadiusMm));
        g2.Freeze();
        return g2;
    }

    static void DrawPerforations(DrawingContext dc, MediaDefinition media)
    {
        // Positions are rounded to three decimals before comparing, so a fold at 12.0001 mm and a
        // perforation at 12.0004 mm both become 12.000 and count as the same line.
        double w = Units.MmToDiu(media.WidthMm), h = Units.MmToDiu(media.HeightMm);
        // Track folds we've already drawn so the same fold isn't drawn twice
        // (once as a FoldLine and again as a horizontal perforation).
        var drawnFoldMm = new HashSet<double>();

        // Fold lines, drawn only along their spans when spans are given.
        foreach (var fold in media.FoldLinesMm)
        {
            // Lines on or outside the top and bottom edges are skipped.
            if (fold.YMm <= 0 || fold.YMm >= media.HeightMm) continue;

            double yD = Units.MmToDiu(fold.YMm);
            drawnFoldMm.Add(System.Math.Round(fold.YMm, 3));
            // Spans are read as start/end pairs along the width: [0, 20, 30, 50] draws 0–20 and
            // 30–50 mm. Fewer than two values means the fold runs the full width, and an unpaired
            // last value is ignored.
            if (fold.SpansMm.Count < 2)
            {
                dc.DrawLine(HaloPen, new Point(0, yD), new Point(w, yD));
                dc.DrawLine(PerforationPen, new Point(0, yD), new Point(w, yD));
                continue;
            }

            for (int i = 0; i + 1 < fold.SpansMm.Count; i += 2)
            {
                double startD = Units.MmToDiu(fold.SpansMm[i]);
                double endD = Units.MmToDiu(fold.SpansMm[i + 1]);
                dc.DrawLine(HaloPen, new Point(startD, yD), new Point(endD, yD));
                dc.DrawLine(PerforationPen, new Point(startD, yD), new Point(endD, yD));
            }
        }

        foreach (var yMm in media.HorizontalPerforationsMm)
        {
            // Only lines strictly inside the media height are drawn.
            if (yMm <= 0 || yMm >= media.HeightMm) continue;
            // Already painted as a fold line above — drawing it again would paint a
            // full-width dash line right on top of the segments.
            if (drawnFoldMm.Contains(System.Math.Round(yMm, 3))) continue;

            double y = Units.MmToDiu(yMm);
            dc.DrawLine(HaloPen, new Point(0, y), new Point(w, y));
            dc.DrawLine(PerforationPen, new Point(0, y), new Point(w, y));
        }

        foreach (var xMm in media.VerticalPerforationsMm)
        {
            // Vertical lines must lie strictly inside the media width and always run the full
            // height.
            if (xMm <= 0 || xMm >= media.WidthMm) continue;

            double x = Units.MmToDiu(xMm);
            dc.DrawLine(HaloPen, new Point(x, 0), new Point(x, h));
            dc.DrawLine(PerforationPen, new Point(x, 0), new Point(x, h));
        }
    }
}
