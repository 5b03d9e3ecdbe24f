/*
 * Paints one label into a WPF DrawingContext in canvas units: the media background first, then an
 * optional die-outline clip, then each visible element translated to its millimetre position.
 * DrawElement applies opacity and rotation, then dispatches to the text, barcode, image or shape
 * painter in the element's local box, with the top-left corner at 0,0. Bound values come from the
 * explicit MergeContext, or from the static DesignContext when none is passed. Colour rules come
 * from the template's ValueStyles, or from DesignValueStyles outside a render pass. Decoded images
 * live in a static path-keyed cache that stays until InvalidateImageCache is called.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio.Rendering;

public static class LabelRenderer
{
    /// <summary>Barcodes render at this pixel density (12 px/mm ≈ 300 dpi).</summary>
    private const double BarcodePixelsPerMm = 12;

    /// <summary>Ambient merge context, used when no explicit context is passed. Null = design mode / raw bindings. Setting it raises <see cref="DesignContextChanged"/>.</summary>
    private static MergeContext? _designContext;
    /// <summary>
    /// Every assignment raises the event with a null sender, even when the same context is assigned
    /// again.
    /// </summary>
    public static MergeContext? DesignContext
    {
        get => _designContext;
        set { _designContext = value; DesignContextChanged?.Invoke(null, EventArgs.Empty); }
    }
    /// <summary>
    /// Static event: subscribers stay referenced for the lifetime of the process unless they
    /// unsubscribe.
    /// </summary>
    public static event EventHandler? DesignContextChanged;

    /// <summary>Data-mode resolution of a binding with its design-mode template text as fallback.</summary>
    private static string ResolveValue(MergeContext? ctx, string? binding, string? raw) => (ctx ?? DesignContext)?.Resolve(binding, raw) ?? raw ?? "";

    /// <summary>
    /// Pass a layerFilter to draw one layer per call. Pass clipToDie to keep element ink inside the
    /// die outline; the background itself is never clipped.
    /// </summary>
    public static void RenderLabel(DrawingContext dc, LabelTemplate template, MergeContext? ctx = null, LayerType? layerFilter = null, bool clipToDie = false)
    {
        var wPx = Units.MmToDiu(template.Media.WidthMm);
        var hPx = Units.MmToDiu(template.Media.HeightMm);
        // ParseBrush returns null for blank or unparsable colours, so the background falls back to
        // white.
        var bg = ParseBrush(template.Media.BackgroundColour) ?? Brushes.White;
        // Custom media is painted in its die outline, or as a rectangle when it has none, as
        // BuildOuterDieGeometry cuts it. Only Rectangle and Custom media get a square or rounded
        // background; every other shape is painted as an ellipse inscribed in the media box.
        bool rectLike = template.Media.Shape is MediaShape.Rectangle or MediaShape.Custom;
        if (template.Media.Shape == MediaShape.Custom && BuildOuterDieGeometry(template.Media) is { } outline)
            dc.DrawGeometry(bg, null, outline);
        else if (rectLike && template.Media.CornerRadiusMm <= 0)
            dc.DrawRectangle(bg, null, new Rect(0, 0, wPx, hPx));
        else if (rectLike)
            dc.DrawRoundedRectangle(bg, null, new Rect(0, 0, wPx, hPx),
                Units.MmToDiu(template.Media.CornerRadiusMm), Units.MmToDiu(template.Media.CornerRadiusMm));
        else
            dc.DrawEllipse(bg, null, new Point(wPx / 2, hPx / 2), wPx / 2, hPx / 2);

        // Tracks whether PushClip ran, so the final Pop stays balanced when BuildOuterDieGeometry
        // returns null (for example, square corners).
        bool clipped = false;
        if (clipToDie)
        {
            var die = BuildOuterDieGeometry(template.Media);
            if (die is not null)
            {
                dc.PushClip(die);
                clipped = true;
            }
        }

        // Layer-filtered passes skip elements not on the pass's layer.
        foreach (var el in template.Elements)
        {
            // Order of the checks: the design-time Hidden flag, then the layer filter, then the
            // data-driven ShowWhen rule.
            if (el.Hidden) continue;
            if (layerFilter.HasValue && el.Layer != layerFilter.Value) continue;
            // Multi-cut media: resolve against the cut that contains the element.
            var elCtx = ctx?.ForCut(CutIndexOf(template.Media, el));
            // IsVisibleFor receives only the explicit context of the element's cut, null when ctx
            // is null, so a null ctx always passes this check, whatever the DesignContext holds.
            if (!IsVisibleFor(el, elCtx)) continue;
            // Positions are stored in mm; the translate makes the element's top-left corner the
            // origin that DrawElement and the painters draw from.
            dc.PushTransform(new TranslateTransform(Units.MmToDiu(el.XMm), Units.MmToDiu(el.YMm)));
            // elCtx is null when ctx is null, so ResolveValue inside the painters then falls back
            // to DesignContext.
            DrawElement(dc, el, Units.MmToDiu(el.WidthMm), Units.MmToDiu(el.HeightMm), elCtx, template.ValueStyles);
            dc.Pop();
        }

        // Pops the die clip last, after every element's own transform has been popped.
        if (clipped) dc.Pop();
    }

    /// <summary>Index of the multicut-array cutout containing this element's centre. Multi-cut only; a single cut is always 0.</summary>
    private static int CutIndexOf(MediaDefinition media, LabelElement element)
    {
        var cutouts = media.MultiCutsMm;
        // With zero or one cutout there is nothing to choose between, so the first cut is used.
        if (cutouts.Count < 2) return 0;
        var cx = element.XMm + element.WidthMm / 2;
        var cy = element.YMm + element.HeightMm / 2;
        // First match wins. Example: cutouts at X 0–50 and 50–100 mm; an element centred at X 50
        // lies on both edges and resolves to index 0. A centre outside every cutout also falls
        // back to 0.
        for (int i = 0; i < cutouts.Count; i++)
        {
            var c = cutouts[i];
            if (cx >= c.XMm && cx <= c.XMm + c.WidthMm && cy >= c.YMm && cy <= c.YMm + c.HeightMm) return i;
        }
        return 0;
    }

    /// <summary>Outer geometry of one media cut — the die-cut outline, in canvas pixels — used to clip composited passes so content can't escape the cut. Frozen, or null when no clip is needed (square-cornered rectangle) or the outline can't be built.</summary>
    public static Geometry? BuildOuterDieGeometry(MediaDefinition media)
    {
        var w = Units.MmToDiu(media.WidthMm);
        var h = Units.MmToDiu(media.HeightMm);
        // A zero or negative media size produces no clip.
        if (w <= 0 || h <= 0) return null;
        // Custom media with path data uses that outline. Custom media without path data is treated
        // like a rectangle below.
        if (media.Shape == MediaShape.Custom && !string.IsNullOrWhiteSpace(media.OuterPathData))
        {
            try
            {
                // PathData is stored in mm; scale user units up to canvas pixels.
                var g = Geometry.Parse(media.OuterPathData!).Clone();
                // Scaling by the size of one millimetre in canvas units turns a path written in mm
                // into canvas units; any parse error drops to a null clip.
                g.Transform = new ScaleTransform(Units.MmToDiu(1), Units.MmToDiu(1));
                // Frozen geometries are immutable and can be shared across threads and reused
                // between passes.
                g.Freeze();
                return g;
            }
            catch { return null; }
        }
        bool rectLike = media.Shape == MediaShape.Rectangle || media.Shape == MediaShape.Custom;
        // Square corners need no clip, because the caller's drawing already fits the media
        // rectangle.
        if (rectLike && media.CornerRadiusMm <= 0) return null;
        Geometry geo = rectLike
            ? new RectangleGeometry(new Rect(0, 0, w, h), Units.MmToDiu(media.CornerRadiusMm), Units.MmToDiu(media.CornerRadiusMm))
            : new EllipseGeometry(new Point(w / 2, h / 2), w / 2, h / 2);
        geo.Freeze();
        return geo;
    }

    /// <summary>
    /// Returns the colour option for this element's ColourByColumn value in the current row, or
    /// null when there is no column, no rule, no options, no data row or a blank value.
    /// </summary>
    private static ValueStyleOption? StyleFor(LabelElement element, MergeContext? ctx, IReadOnlyList<ValueStyle>? styles)
    {
        if (string.IsNullOrWhiteSpace(element.ColourByColumn)) return null;
        // With no styles passed (outside RenderLabel), the static DesignValueStyles list is used.
        // Column names match case-insensitively.
        var rule = (styles ?? DesignValueStyles).FirstOrDefault(r => string.Equals(r.Column, element.ColourByColumn, StringComparison.OrdinalIgnoreCase));
        if (rule is null || rule.Options.Count == 0) return null;
        var c = ctx ?? DesignContext;
        // RowIndex below zero means no current row, which is treated as no value.
        var value = c?.Data is { } d && c.RowIndex >= 0 ? d.GetValue(c.RowIndex, rule.Column) : null;
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Both sides are trimmed and compared case-insensitively, so an option with Value " Red "
        // matches the cell "red". No match gives null, and the element keeps its own colours.
        return rule.Options.FirstOrDefault(o => string.Equals(o.Value?.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Conditional visibility: ShowWhenColumn names a data column, ShowWhenValues is a
    /// comma-separated value list (matched case-insensitively). Shown when there is no data, row or matching column; hidden when the value is empty or not in the list.</summary>
    public static bool IsVisibleFor(LabelElement element, MergeContext? ctx)
    {
        var col = element.ShowWhenColumn;
        if (string.IsNullOrWhiteSpace(col)) return true;
        var data = ctx?.Data;
        // No data or no row (design mode) shows everything, so the layout stays editable.
        if (data is null || ctx!.RowIndex < 0) return true;
        // A ShowWhenColumn that the data source lacks also shows the element rather than hiding
        // it; the lookup trims both sides.
        if (!data.Columns.Any(c => string.Equals(c?.Trim(), col.Trim(), StringComparison.OrdinalIgnoreCase))) return true;
        var value = (data.GetValue(ctx.RowIndex, col) ?? "").Trim();
        // A blank cell hides the element, even if the allowed list contains an empty entry.
        if (value.Length == 0) return false;
        // Example: ShowWhenValues "A, b" and cell " B " gives the trimmed value "B", which matches
        // " b" after trimming, so the element is shown.
        foreach (var allowed in (element.ShowWhenValues ?? "").Split(','))
            if (string.Equals(allowed.Trim(), value, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// w and h are the element box in canvas units. Every push made here is counted in `pushed` and
    /// popped at the end, so the caller's stack is left unchanged.
    /// </summary>
    public static void DrawElement(DrawingContext dc, LabelElement element, double w, double h, MergeContext? ctx = null, IReadOnlyList<ValueStyle>? styles = null)
    {
        // Zero-area elements draw nothing and push nothing.
        if (w <= 0 || h <= 0) return;
        var vs = StyleFor(element, ctx, styles);
        double bw = w, bh = h;
        int pushed = 0;
        // Negative opacity clamps to fully transparent. 100 or more pushes nothing, so such
        // elements draw at full opacity.
        if (element.OpacityPct < 100) { dc.PushOpacity(Math.Max(0, element.OpacityPct) / 100.0); pushed++; }
        // Shapes rotate about their centre at any angle, with no width/height swap, so a rotated
        // shape keeps its own box.
        if (element is ShapeElement && element.RotationDeg != 0)
        { dc.PushTransform(new RotateTransform(element.RotationDeg, w / 2, h / 2)); pushed++; }
        else switch (element.RotationDeg)
        {
            case 0: break;
            // For 90°, the content is laid out in a box swapped to h×w. The rotation is pushed
            // last, so it applies first: it turns local x to −y, and the translate by w brings the
            // result back into 0..w. Example: the local point (0,0) lands at (w,0), the top-right
            // corner.
            case 90:
                bw = h; bh = w;
                dc.PushTransform(new TranslateTransform(w, 0));
                dc.PushTransform(new RotateTransform(90));
                pushed += 2;
                break;
            // For 180°, rotating flips the box to negative x and y, and translating by (w,h)
            // returns it to the same w×h footprint.
            case 180:
                dc.PushTransform(new TranslateTransform(w, h));
                dc.PushTransform(new RotateTransform(180));
                pushed += 2;
                break;
            // For 270°, the box is swapped as at 90°. The translate by (0,h) maps the local origin
            // to the bottom-left corner.
            case 270:
                bw = h; bh = w;
                dc.PushTransform(new TranslateTransform(0, h));
                dc.PushTransform(new RotateTransform(270));
                pushed += 2;
                break;
            default:
                // Arbitrary angle: rotate about centre within the box.
                dc.PushTransform(new RotateTransform(element.RotationDeg, w / 2, h / 2));
                pushed++;
                break;
        }

        // Painters receive the possibly swapped bw/bh, so they always draw upright into their own
        // box. ImageElement subclasses such as PlaceholderElement are caught by the ImageElement
        // case.
        switch (element)
        {
            case TextElement t: DrawText(dc, t, bw, bh, ctx, vs); break;
            case BarcodeElement b: DrawBarcode(dc, b, bw, bh, ctx, vs); break;
            case ImageElement i: DrawImage(dc, i, bw, bh); break;
            case ShapeElement s: DrawShape(dc, s, bw, bh, vs); break;
        }

        // Pops exactly what was pushed above: 0 to 3 entries, depending on opacity and rotation.
        for (int i = 0; i < pushed; i++) dc.Pop();
    }

    private static void DrawText(DrawingContext dc, TextElement t, double w, double h, MergeContext? ctx, ValueStyleOption? vs = null)
    {
        // An unparsable style colour falls back to the element's colour, then to black.
        var brush = ParseBrush(vs?.TextColour ?? t.Colour) ?? ParseBrush(t.Colour) ?? Brushes.Black;
        var typeface = ResolveTypeface(t);
        var sizeDiu = Units.PtToDiu(t.FontSizePt);
        var text = ResolveValue(ctx, t.Binding, t.Text);

        // AutoFit only shrinks. Measurement runs without MaxTextWidth, so each line is sized
        // unwrapped. Example: text 200 wide in a box 100 wide with room in height gives fit 0.5,
        // which halves the font size, but never below 2 pt.
        if (t.AutoFit && text.Length > 0)
        {
            var measured = MakeFormattedText(text, typeface, sizeDiu, brush, t.Alignment);
            double mw = Math.Max(measured.WidthIncludingTrailingWhitespace, 0.01);
            double mh = Math.Max(measured.Height, 0.01);
            var fit = Math.Min(1.0, Math.Min(w / mw, h / mh));
            sizeDiu = Math.Max(Units.PtToDiu(2), sizeDiu * fit);
        }

        // Sweeps under 1° in either direction are treated as straight text.
        if (Math.Abs(t.CurveDegrees) >= 1 && text.Length > 0)
        {
            DrawCurvedText(dc, text, typeface, sizeDiu, brush, w, h, t.CurveDegrees);
            return;
        }

        var ft = MakeFormattedText(text, typeface, sizeDiu, brush, t.Alignment);
        // A MaxTextWidth gives the alignment a fixed line width to centre or right-align against,
        // and makes long text wrap inside the box.
        ft.MaxTextWidth = Math.Max(1, w);   // constant Left edge for centred text
        // Keep the ink inside the element's frame — the designer's outline IS the print area,
        // so centred/top-anchored lines must not paint past its top/bottom edge.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
        dc.DrawText(ft, new Point(0, 0));
        dc.Pop();
    }

    /// <summary>Lays text along an arc clockwise, top outside. Degrees is the total sweep: each character is centred on a radius r = span/θ (θ in radians) centred horizontally in the element, rotated to its spot on the arc. Negative sweep flips the curve to bottom outside.</summary>
    private static void DrawCurvedText(DrawingContext dc, string text, Typeface typeface, double sizeDiu, Brush brush, double w, double h, double degrees)
    {
        // A negative sweep selects the bottom-outside layout; the magnitude in radians is the
        // arc's total angle.
        bool bottom = degrees < 0;
        double theta = Math.Abs(degrees) * Math.PI / 180.0;
        // Each character is measured on its own, so a glyph's share of the arc is its own advance
        // width.
        var widths = new double[text.Length];
        double total = 0;
        for (int i = 0; i < text.Length; i++)
        {
            var cf = MakeFormattedText(text[i].ToString(), typeface, sizeDiu, brush, TextAlign.Left);
            widths[i] = cf.WidthIncludingTrailingWhitespace;
            total += widths[i];
        }
        if (total <= 0) return;
        // The arc length equals the text's total width. Example: 120 units of text over 90° (about
        // 1.571 rad) gives a radius of about 76.4.
        double radius = total / theta;
        double cx = w / 2;
        // The circle centre is placed so the glyph centres at the arc's middle sit 0.55 × the font
        // size inside the top edge, or inside the bottom edge for a negative sweep.
        double cy = bottom ? h - radius - sizeDiu * 0.55 : radius + sizeDiu * 0.55;
        // First character's centre sits on the left end of the arc; walk clockwise.
        double angle = -theta / 2;
        // Radians of arc per canvas unit of glyph width; walking the full total width covers
        // exactly θ.
        double step = theta / total;

        // A glyph stepping off the arc would print outside the cut — keep every character inside the element's frame.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
        for (int i = 0; i < text.Length; i++)
        {
            // Centres each glyph on its own slice of arc: half its width past the running angle.
            double a = angle + step * widths[i] / 2;
            // In bottom mode, mirroring the angle through π puts the glyph below the circle
            // centre. Because a rises from −θ/2, the x position still moves left to right, so the
            // text reads normally.
            double pathAngle = bottom ? Math.PI - a : a;
            double ccx = cx + radius * Math.Sin(pathAngle);
            double ccy = cy - radius * Math.Cos(pathAngle);
            var ft = MakeFormattedText(text[i].ToString(), typeface, sizeDiu, brush, TextAlign.Left);
            // Top mode turns the glyph by its path angle so its baseline follows the tangent.
            // Bottom mode turns it by −a, which keeps the glyph upright along the lower arc.
            double rot = bottom ? -(Math.PI - pathAngle) * 180 / Math.PI : pathAngle * 180 / Math.PI;
            dc.PushTransform(new RotateTransform(rot, ccx, ccy));
            dc.DrawText(ft, new Point(ccx - ft.WidthIncludingTrailingWhitespace / 2, ccy - ft.Height / 2));
            dc.Pop();
            angle += step * widths[i];
        }
        dc.Pop();
    }

    /// <summary>Effective font size (pt) after AutoFit, the approximate cap height in mm, and whether the text overflows the box height. Uses MaxTextWidth = element width, the same measure DrawText uses.</summary>
    public static (double Pt, double SizeMm, bool Overflows) MeasureText(TextElement t, MergeContext? ctx = null)
    {
        // Mirrors DrawText's sizing for a caller that has only the model in mm, so reported sizes
        // match what is printed.
        double wDiu = Units.MmToDiu(t.WidthMm);
        double hDiu = Units.MmToDiu(t.HeightMm);
        var text = ResolveValue(ctx, t.Binding, t.Text);
        var typeface = ResolveTypeface(t);
        var sizeDiu = Units.PtToDiu(t.FontSizePt);
        // Unlike DrawText, this also skips AutoFit for a zero-sized box, leaving the nominal size.
        if (t.AutoFit && !string.IsNullOrEmpty(text) && wDiu > 0 && hDiu > 0)
        {
            var measured = MakeFormattedText(text, typeface, sizeDiu, Brushes.Black, t.Alignment);
            double mw = Math.Max(measured.WidthIncludingTrailingWhitespace, 0.01);
            double mh = Math.Max(measured.Height, 0.01);
            var fit = Math.Min(1.0, Math.Min(wDiu / mw, hDiu / mh));
            sizeDiu = Math.Max(Units.PtToDiu(2), sizeDiu * fit);
        }

        // This measurement wraps at the element width, so overflow here means the wrapped lines
        // are taller than the box.
        var ft = MakeFormattedText(text, typeface, sizeDiu, Brushes.Black, t.Alignment);
        ft.MaxTextWidth = Math.Max(1, wDiu);
        // Overflow allows 0.5 canvas units of tolerance, so a measured height only a fraction of a
        // unit above the box does not count.
        bool overflows = !string.IsNullOrEmpty(text) && hDiu > 0 && ft.Height > hDiu + 0.5;
        // Cap-height ≈ size × GlyphTypeface.XHeight (0.52 fallback).
        double capRatio = 0.52;
        if (typeface.TryGetGlyphTypeface(out var gt) && gt.XHeight > 0.05) capRatio = gt.XHeight;
        // 96 canvas units per inch against 72 points per inch converts the fitted size back to
        // points.
        return (sizeDiu * 72 / 96, Units.DiuToMm(sizeDiu) * capRatio, overflows);
    }

    /// <summary>FormattedText with the element's alignment and no trimming.</summary>
    private static FormattedText MakeFormattedText(string text, Typeface typeface, double sizeDiu, Brush brush, TextAlign align)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, sizeDiu, brush, 1.0)
        {
            TextAlignment = align switch
            {
                TextAlign.Center => TextAlignment.Center,
                TextAlign.Right => TextAlignment.Right,
                _ => TextAlignment.Left,
            }
        };
        // Never ellipsize the text itself; clipping to the element box is what governs fit.
        ft.Trimming = TextTrimming.None;
        return ft;
    }

    /// <summary>
    /// Text, bars and colour come from the bound value. The barcode bitmap is rendered at a fixed
    /// pixel density and then scaled into the box.
    /// </summary>
    private static void DrawBarcode(DrawingContext dc, BarcodeElement b, double w, double h, MergeContext? ctx, ValueStyleOption? vs = null)
    {
        var value = ResolveValue(ctx, b.Binding, b.Value);
        // The human-readable line is drawn only for linear symbologies.
        bool readable = b.ShowHumanReadable && !b.Is2D;     // QR/Data Matrix have no HR line
        // The text band takes 3.5 mm or a quarter of the height, whichever is smaller; the bars
        // get the rest, but never less than 1 unit.
        double hrShare = readable ? Math.Min(Units.MmToDiu(3.5), h * 0.25) : 0;
        double barH = Math.Max(1, h - hrShare);
        // Converts the box size to bitmap pixels at 12 px per mm; a 40 mm wide element asks for a
        // 480 px wide image.
        int pxW = (int)Math.Round(Units.DiuToMm(w) * BarcodePixelsPerMm);
        int pxH = (int)Math.Round(Units.DiuToMm(barH) * BarcodePixelsPerMm);
        // A null bitmap means the value could not be encoded; the error message from
        // BarcodeRenderer is shown in place of the code.
        var bmp = BarcodeRenderer.Render(b.Symbology, value, pxW, pxH, out var error);
        if (bmp is null)
        {
            DrawErrorPlaceholder(dc, w, h, $"Barcode: {error}");
            return;
        }
        if (b.Is2D)
        {
            // Data Matrix / QR must stay square or every reader fails — promote to the largest square that fits, centred both ways.
            double side = Math.Min(w, barH);
            // Example: a box 60 wide with a bar area 40 tall gives a 40×40 code starting at x 10.
            dc.DrawImage(bmp, new Rect((w - side) / 2, (barH - side) / 2, side, side));
        }
        else dc.DrawImage(bmp, new Rect(0, 0, w, barH));

        // Bands of 2 units or less are too small for text, so the line is skipped.
        if (readable && hrShare > 2)
        {
            // The human-readable line follows the same colour chain as text elements: style
            // colour, element colour, then black.
            var brush = ParseBrush(vs?.TextColour ?? b.Colour) ?? ParseBrush(b.Colour) ?? Brushes.Black;
            var typeface = new Typeface(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var ft = new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface,
                Math.Max(4, hrShare * 0.75), brush, 1.0)
            {
                TextAlignment = TextAlignment.Center,
                MaxTextWidth = w,
                Trimming = TextTrimming.CharacterEllipsis,
                MaxLineCount = 1,
            };
            // The label is centred vertically in the band below the bars; the font is 0.75 of the
            // band height, with a minimum of 4.
            dc.DrawText(ft, new Point(0, barH + (hrShare - ft.Height) / 2));
        }
    }

    /// <summary>
    /// Loads, optionally crops, fits and either draws or tints the image within the element box.
    /// </summary>
    private static void DrawImage(DrawingContext dc, ImageElement i, double w, double h)
    {
        // Image placeholders get an opaque white base first, so whatever lies beneath is hidden
        // even when the image is missing or transparent.
        if (i is PlaceholderElement ph && ph.Kind == PlaceholderKind.Image)
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));

        // The file path is tried first. Embedded base64 data is used only when the file is missing
        // or fails to load.
        var src = LoadImage(i.SourcePath)
            ?? (string.IsNullOrEmpty(i.ImageData) ? null : LoadEmbeddedImage(i.ImageData));
        if (src is null)
        {
            // Nothing at all is drawn when neither a path nor loadable data is present. The error
            // box appears only when a path was set.
            if (!string.IsNullOrWhiteSpace(i.SourcePath))
                DrawErrorPlaceholder(dc, w, h, "Image not found");
            return;
        }

        BitmapSource source = src;
        int pw = src.PixelWidth, ph2 = src.PixelHeight;
        // Crop percentages are taken from each edge. Example: a 1000 px wide source with left 10%
        // and right 20% keeps x 100 to 800, which is 700 px wide.
        if (i.IsCropped && pw > 0 && ph2 > 0)
        {
            int left = (int)Math.Round(pw * i.CropLeftPct / 100.0);
            int top = (int)Math.Round(ph2 * i.CropTopPct / 100.0);
            int right = (int)Math.Round(pw * i.CropRightPct / 100.0);
            int bottom = (int)Math.Round(ph2 * i.CropBottomPct / 100.0);
            // The clamps keep the rectangle inside the bitmap with at least 1 px per side, even
            // when crop percentages add up to 100 or more.
            int x = Math.Min(left, pw - 1), y = Math.Min(top, ph2 - 1);
            var cropped = new CroppedBitmap(src, new Int32Rect(
                x, y,
                Math.Min(Math.Max(1, pw - left - right), pw - x), Math.Min(Math.Max(1, ph2 - top - bottom), ph2 - y)));
            cropped.Freeze();
            source = cropped;
            pw = cropped.PixelWidth;
            ph2 = cropped.PixelHeight;
        }

        bool clipFill = false;
        Rect dest;
        // Stretch fills the box exactly and ignores aspect ratio.
        if (i.Fit == ImageFit.Stretch)
        {
            dest = new Rect(0, 0, w, h);
        }
        else if (i.Fit == ImageFit.Fill)
        {
            // Cover the box, crop the overflow.
            double scale = Math.Max(w / pw, h / ph2) * (i.ZoomPct / 100.0);
            // At ZoomPct 100, `scale` is the smallest scale that covers the box; a higher zoom
            // enlarges the image beyond that.
            double fw = pw * scale, fh = ph2 * scale;
            // Pan moves the image within half its overflow on each axis. Example: a box 100×50 and
            // a 200×200 source give fw=fh=100 and extraY=25; PanYPct 100 puts the top at −25+25=0,
            // showing the top edge, and −100 puts it at −50, showing the bottom.
            double extraX = Math.Max(0, fw - w) / 2, extraY = Math.Max(0, fh - h) / 2;
            dest = new Rect((w - fw) / 2 + extraX * (i.PanXPct / 100.0),
                            (h - fh) / 2 + extraY * (i.PanYPct / 100.0), fw, fh);
            clipFill = true;
        }
        else
        {
            // Any other Fit letterboxes: the largest uniform scale that fits, centred.
            double scale = Math.Min(w / pw, h / ph2);
            double dw = pw * scale, dh = ph2 * scale;
            dest = new Rect((w - dw) / 2, (h - dh) / 2, dw, dh);
        }

        // TintLocked turns tinting off. A blank or unparsable tint colour also leaves the image
        // drawn normally.
        var tint = i.TintLocked ? null : ParseBrush(i.TintColour);
        if (tint is not null)
        {
            // Alpha from the (cropped) image as an opacity mask over the tint colour.
            var mask = new ImageBrush(source)
            {
                Stretch = i.Fit == ImageFit.Stretch ? Stretch.Fill : Stretch.Uniform,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center,
            };
            // The mask brush lays the image over the whole box by its own Stretch setting, not by
            // dest, so zoom and pan do not move a tinted image.
            mask.Freeze();
            dc.PushOpacityMask(mask);
            dc.DrawRectangle(tint, null, new Rect(0, 0, w, h));
            dc.Pop();
            return;
        }

        // Only Fill can spill outside the box, so only Fill needs a clip.
        if (clipFill)
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
        dc.DrawImage(source, dest);
        if (clipFill) dc.Pop();
    }

    /// <summary>The image's pixel dimensions after cropping. Null when the source can't be loaded.</summary>
    public static (int W, int H)? GetEffectivePixelSize(ImageElement i)
    {
        // Loads from the same sources in the same order as DrawImage, through the same cache.
        var src = LoadImage(i.SourcePath)
            ?? (string.IsNullOrEmpty(i.ImageData) ? null : LoadEmbeddedImage(i.ImageData));
        if (src is null) return null;
        // Each axis keeps at least 10% of the source. Example: 1000 px with 10% + 20% cropped
        // gives (int)(1000 × 0.7) = 700.
        double fx = Math.Max(0.1, 1 - (i.CropLeftPct + i.CropRightPct) / 100.0);
        double fy = Math.Max(0.1, 1 - (i.CropTopPct + i.CropBottomPct) / 100.0);
        return ((int)(src.PixelWidth * fx), (int)(src.PixelHeight * fy));
    }

    /// <summary>The cached source bitmap (file or embedded), for sampling pixels during a fill. Null if it can't be loaded.</summary>
    public static BitmapSource? SourceBitmapOf(ImageElement i)
        => LoadImage(i.SourcePath) ?? (string.IsNullOrEmpty(i.ImageData) ? null : LoadEmbeddedImage(i.ImageData));

    /// <summary>Maps a fractional point inside the element box (top-left origin, 0..1 both axes) to absolute source-bitmap pixel coordinates, accounting for crop and Fit (Stretch/Uniform/Fill+zoom+pan). Mirrors DrawImage's dest-rect math. Returns null if the point falls outside the image area.</summary>
    public static Point? SourcePixelAt(ImageElement i, BitmapSource src, double fx, double fy, double elementW, double elementH)
    {
        // The returned point is in full-source pixel coordinates, fractional, with the crop offset
        // added back.
        if (src.PixelWidth <= 0 || src.PixelHeight <= 0 || elementW <= 0 || elementH <= 0) return null;

        // Crop window in source pixels: x0,y0,cw,ch.
        double cl = i.CropLeftPct / 100.0, ct = i.CropTopPct / 100.0, cr = i.CropRightPct / 100.0, cb = i.CropBottomPct / 100.0;
        // Unlike DrawImage, the crop window stays fractional and unclamped, and it is applied
        // regardless of IsCropped.
        double x0 = src.PixelWidth * cl, y0 = src.PixelHeight * ct;
        double cw = src.PixelWidth * (1 - cl - cr), ch = src.PixelHeight * (1 - ct - cb);
        if (cw <= 0 || ch <= 0) return null;

        double px = fx * elementW, py = fy * elementH; // element-local point
        double u, v; // cropped-region fractions

        // Stretch maps the box proportionally onto the crop window.
        if (i.Fit == ImageFit.Stretch)
        {
            u = px / elementW;
            v = py / elementH;
        }
        else
        {
            // These are the same scale and centring as DrawImage's Fill and letterbox branches,
            // applied to the crop window's size.
            double scale = i.Fit == ImageFit.Fill
                ? Math.Max(elementW / cw, elementH / ch) * (i.ZoomPct / 100.0)
                : Math.Min(elementW / cw, elementH / ch);
            double fw = cw * scale, fh = ch * scale;
            double left = (elementW - fw) / 2, top = (elementH - fh) / 2;
            if (i.Fit == ImageFit.Fill)
            {
                double extraX = Math.Max(0, fw - elementW) / 2, extraY = Math.Max(0, fh - elementH) / 2;
                left += extraX * (i.PanXPct / 100.0);
                top += extraY * (i.PanYPct / 100.0);
            }
            // u and v run from 0 to 1 across the drawn image. Example: letterbox margins give
            // values outside that range.
            u = (px - left) / fw;
            v = (py - top) / fh;
        }
        // Points in letterbox bars, or in a part of a Fill image that is off-canvas, return null.
        if (u < 0 || u > 1 || v < 0 || v > 1) return null; // outside the image area

        return new Point(x0 + u * cw, y0 + v * ch);
    }

    /// <summary>
    /// Shared by file paths and embedded images (keyed with a "b64:" prefix). The dictionary is
    /// never trimmed, so entries last until invalidated.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> ImageCache = new();

    /// <summary>Frozen-image cache keyed by path, so redraws don't re-decode every image. Cleared through <see cref="InvalidateImageCache"/>.</summary>
    private static BitmapImage? LoadImage(string? path)
    {
        // The existence check runs before the cache lookup, so a deleted file stops resolving even
        // while its entry is still cached.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        // A cached entry is returned as is, so a file changed on disk keeps its old pixels until
        // InvalidateImageCache removes it.
        if (ImageCache.TryGetValue(path, out var cached)) return cached;
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad decodes fully during EndInit, which is also what lets the embedded loader
            // dispose its stream right after.
            bi.CacheOption = BitmapCacheOption.OnLoad;   // file released right after load
            bi.UriSource = new Uri(path, UriKind.Absolute);
            bi.EndInit();
            bi.Freeze();
            ImageCache[path] = bi;
            return bi;
        }
        catch { return null; }
    }

    private static BitmapImage? LoadEmbeddedImage(string base64)
    {
        // The key combines string length and hash, so the base64 text itself is not stored as a
        // key.
        var key = $"b64:{base64.Length}:{base64.GetHashCode()}";
        if (ImageCache.TryGetValue(key, out var cached)) return cached;
        try
        {
            var bytes = Convert.FromBase64String(base64);
            using var ms = new MemoryStream(bytes);
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = ms;
            bi.EndInit();
            bi.Freeze();
            ImageCache[key] = bi;
            return bi;
        }
        catch { return null; }
    }

    /// <summary>
    /// With no argument, clears every entry, embedded images included. With a path, removes only
    /// that file's entry.
    /// </summary>
    public static void InvalidateImageCache(string? path = null)
    {
        if (path is null) ImageCache.Clear();
        else ImageCache.Remove(path);
    }

    private static Typeface ResolveTypeface(TextElement t)
    {
        // A named face (for example "Semibold") wins over the Bold/Italic flags when found.
        // AdjustedFaceNames holds names per language, and the first face with a matching name, in
        // any language, is used.
        var family = FontService.Resolve(t.FontFamily);
        if (!string.IsNullOrWhiteSpace(t.FontStyleName))
        {
            foreach (var ft in family.FamilyTypefaces)
                foreach (var name in ft.AdjustedFaceNames.Values)
                    if (string.Equals(name, t.FontStyleName, StringComparison.OrdinalIgnoreCase))
                        return new Typeface(family, ft.Style, ft.Weight, ft.Stretch);
        }
        // Without a style name, or when no face matches it, the Bold and Italic flags pick weight
        // and style; stretch is always normal.
        return new Typeface(family,
            t.Italic ? FontStyles.Italic : FontStyles.Normal,
            t.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
    }

    private static void DrawShape(DrawingContext dc, ShapeElement s, double w, double h, ValueStyleOption? vs = null)
    {
        // A non-blank fill from the colour rule replaces the element's fill; a blank one keeps it.
        var fillHex = string.IsNullOrWhiteSpace(vs?.FillColour) ? s.FillColour : vs.FillColour;
        var fill = string.IsNullOrWhiteSpace(fillHex) ? null : ParseBrush(fillHex);
        Pen? pen = null;
        bool hasStroke = !string.IsNullOrWhiteSpace(vs?.StrokeColour);
        // The element's own stroke width is used when set. Otherwise a 0.3 mm stroke is added only
        // when the colour rule supplies a stroke colour. No width means no pen.
        var strokeW = s.StrokeWidthMm > 0 ? s.StrokeWidthMm : (hasStroke ? 0.3 : 0);
        if (strokeW > 0)
            pen = new Pen(ParseBrush(vs?.StrokeColour) ?? ParseBrush(s.StrokeColour) ?? Brushes.Black,
                          Units.MmToDiu(strokeW));
        // WPF centres strokes on the geometry, so insetting by half the pen width keeps the whole
        // stroke inside the box.
        double inset = pen is not null ? pen.Thickness / 2 : 0;

        switch (s.Kind)
        {
            case ShapeKind.Rectangle:
                {
                    // Width and height are clamped at zero, so a stroke thicker than the box
                    // cannot produce a negative rectangle.
                    var rect = new Rect(inset, inset, Math.Max(0, w - 2 * inset), Math.Max(0, h - 2 * inset));
                    var r = Units.MmToDiu(s.CornerRadiusMm);
                    dc.DrawRoundedRectangle(fill, pen, rect, r, r);
                    break;
                }
            // Ellipse and Circle draw the same way; a Circle only looks round when its box is
            // square.
            case ShapeKind.Ellipse:
            case ShapeKind.Circle:
                dc.DrawEllipse(fill, pen, new Point(w / 2, h / 2),
                    Math.Max(0, w / 2 - inset), Math.Max(0, h / 2 - inset));
                break;
            // Arcs are stroke-only, so without a pen nothing is drawn.
            case ShapeKind.Arc:
                if (pen is not null)
                {
                    // ArcDegrees = central angle θ; positive sweeps clockwise (top outwards),
                    // negative sweeps counter-clockwise (bottom outwards). θ > 180° takes the
                    // large arc around the far side of the chord.
                    double sweep = (Math.Abs(s.ArcDegrees) < 1 ? 1 : Math.Abs(s.ArcDegrees)) * Math.PI / 180.0;
                    bool ccw = s.ArcDegrees < 0;
                    // The chord spans the inset width. Example: chord 100 at 90° gives half=π/4,
                    // r≈70.7 and a centre 50 from the chord, so the arc rises about 20.7 above the
                    // chord.
                    double chord = Math.Max(1, w - 2 * inset);
                    // The half-angle is capped just below π, so sin stays positive and the radius
                    // stays finite for sweeps near 360°.
                    double half = Math.Min(sweep / 2, Math.PI * 0.97);
                    double r = chord / (2 * Math.Sin(half));
                    double ccDist = Math.Sqrt(Math.Max(0, r * r - chord * chord / 4));
                    // Beyond 180°, the arc runs round the far side of the centre, so its extreme
                    // distance from the chord is r plus the centre distance.
                    double apexY = sweep > Math.PI ? r + ccDist : r - ccDist;   // arc's vertical extreme relative to chord
                    // Clockwise arcs bulge upward, so the chord sits apexY below the top inset;
                    // counter-clockwise arcs bulge downward, so it sits apexY above the bottom.
                    // Both are clamped to the box.
                    double chordY = ccw ? Math.Max(inset, h - inset - apexY) : Math.Min(h - inset, inset + apexY);

                    var start = new Point(inset, chordY);
                    var end = new Point(inset + chord, chordY);
                    var fig = new PathFigure { StartPoint = start, IsClosed = false, IsFilled = false };
                    fig.Segments.Add(new ArcSegment(end, new Size(r, r), 0, sweep > Math.PI,
                        ccw ? SweepDirection.Counterclockwise : SweepDirection.Clockwise, isStroked: true));
                    var geo = new PathGeometry();
                    geo.Figures.Add(fig);
                    geo.Freeze();
                    dc.DrawGeometry(null, pen, geo);
                }
                break;
            case ShapeKind.Line:
                // Always drawn across the vertical centre, without insetting. With no stroke set,
                // it uses a black pen 1 canvas unit wide.
                dc.DrawLine(pen ?? new Pen(Brushes.Black, 1), new Point(0, h / 2), new Point(w, h / 2));
                break;
            // The apex sits at top centre, with the base along the bottom edge.
            case ShapeKind.Triangle:
                dc.DrawGeometry(fill, pen, PolyGeometry(
                    new Point(w / 2, inset), new Point(w - inset, h - inset), new Point(inset, h - inset)));
                break;
            case ShapeKind.Star:
                {
                    double cx = w / 2, cy = h / 2;
                    // Ten points alternate between the outer radius and an inner radius of 0.42 ×
                    // R; the outer radius never drops below 1.
                    double R = Math.Max(1, Math.Min(w, h) / 2 - inset), r = R * 0.42;
                    var pts = new Point[10];
                    for (int k = 0; k < 10; k++)
                    {
                        double rad = k % 2 == 0 ? R : r;
                        // Starting at −π/2 puts the first outer point straight up; steps of π/5
                        // (36°) place the five outer points 72° apart.
                        double a = -Math.PI / 2 + k * Math.PI / 5;
                        pts[k] = new Point(cx + rad * Math.Cos(a), cy + rad * Math.Sin(a));
                    }
                    dc.DrawGeometry(fill, pen, PolyGeometry(pts));
                    break;
                }
            case ShapeKind.Polygon:
                {
                    // Vertices are evenly spaced on a circle that fits the shorter side, with the
                    // first vertex at the top.
                    int n = s.PolygonSides;
                    double cx = w / 2, cy = h / 2, R = Math.Max(1, Math.Min(w, h) / 2 - inset);
                    var pts = new Point[n];
                    for (int k = 0; k < n; k++)
                    {
                        double a = -Math.PI / 2 + k * 2 * Math.PI / n;
                        pts[k] = new Point(cx + R * Math.Cos(a), cy + R * Math.Sin(a));
                    }
                    dc.DrawGeometry(fill, pen, PolyGeometry(pts));
                    break;
                }
            case ShapeKind.Arrow:
                {
                    // The shaft fills the band from 32% to 68% of the height; the head starts at
                    // 62% of the width and ends in a point at the right-centre.
                    double shaft = h * 0.32, shaftBottom = h * 0.68, head = w * 0.62;
                    dc.DrawGeometry(fill, pen, PolyGeometry(
                        new Point(inset, shaft), new Point(head, shaft), new Point(head, inset),
                        new Point(w - inset, h / 2), new Point(head, h - inset), new Point(head, shaftBottom),
                        new Point(inset, shaftBottom)));
                    break;
                }
        }
    }

    /// <summary>
    /// Builds a single closed, filled figure through the points in order. The first point is used
    /// directly, so at least one point must be passed.
    /// </summary>
    private static StreamGeometry PolyGeometry(params Point[] pts)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(pts[0], isFilled: true, isClosed: true);
            for (int k = 1; k < pts.Length; k++)
                ctx.LineTo(pts[k], isStroked: true, isSmoothJoin: true);
        }
        g.Freeze();
        return g;
    }

    private static void DrawErrorPlaceholder(DrawingContext dc, double w, double h, string message)
    {
        var pen = new Pen(Brushes.IndianRed, 1) { DashStyle = DashStyles.Dash };
        // The 1-unit dashed border is inset by 0.5 so the stroke lands just inside the box.
        dc.DrawRectangle(null, pen, new Rect(0.5, 0.5, Math.Max(0, w - 1), Math.Max(0, h - 1)));
        // Fixed 10-unit text allows one line per 14 units of height, with at least one line, and
        // an ellipsis where the text is cut.
        var ft = new FormattedText(message, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 10, Brushes.IndianRed, 1.0)
        {
            MaxTextWidth = Math.Max(1, w - 4),
            Trimming = TextTrimming.CharacterEllipsis,
            MaxLineCount = Math.Max(1, (int)(h / 14)),
        };
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
        dc.DrawText(ft, new Point(2, 2));
        dc.Pop();
    }

    /// <summary>
    /// Accepts anything WPF's ColorConverter can read, such as #RGB, #AARRGGBB or named colours.
    /// Surrounding whitespace is ignored, and any failure returns null.
    /// </summary>
    public static SolidColorBrush? ParseBrush(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        try
        {
            // Freezing keeps the brush immutable and allows it to be used across threads.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex.Trim()));
            brush.Freeze();
            return brush;
        }
        catch { return null; }
    }

    /// <summary>
    /// Used by StyleFor only when no styles list is passed; RenderLabel always passes the
    /// template's own ValueStyles.
    /// </summary>
    public static IReadOnlyList<ValueStyle> DesignValueStyles { get; set; } = Array.Empty<ValueStyle>();
}
