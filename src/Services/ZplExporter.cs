/*
 * Builds one ZPL II text program per printed label from a template and an optional data source.
 * Export walks the selected rows, gives each a MergeContext with its row index and running
 * counter, and has AppendLabel write a ^XA…^XZ block whose fields come from the element types.
 * Template-wide warnings are gathered once before the loop, while per-row warnings (images) repeat
 * and are deduplicated into the Result at the end. All positions and sizes are converted from
 * millimetres to printer dots at the given dpi, so the same template yields different numbers at
 * 203 and 300 dpi.
 */
using System.Text;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Rendering;

namespace Bratedex.LabelStudio.Services;

/// <summary>
/// Assembles a ZPL II program for each label, merging each data row into the template at print time.
/// </summary>
public static class ZplExporter
{
    /// <summary>
    /// Output of one export: the program text, how many physical labels it prints, and the counter
    /// value to continue from on a later run.
    /// </summary>
    public class Result
    {
        public string Zpl { get; init; } = "";
        public int LabelCount { get; init; }
        /// <summary>
        /// The counter after the last row, so a following Export can start there and not repeat
        /// numbers.
        /// </summary>
        public long NextCounter { get; init; }
        /// <summary>
        /// Get-only and filled by WithWarnings after construction, so duplicates are already
        /// removed.
        /// </summary>
        public List<string> Warnings { get; } = [];
    }

    /// <summary>
    /// Turns the fromRow/toRow pair into an index list through RowSelection.Range and forwards to
    /// the list overload.
    /// </summary>
    public static Result Export(LabelTemplate template, DataSource? data, int fromRow, int toRow, int copiesPerLabel, int dpi)
        => Export(template, data, RowSelection.Range(fromRow, toRow), copiesPerLabel, dpi);

    /// <summary>
    /// With no data source the row list is ignored and exactly one label is produced; otherwise one
    /// label block per entry in rowIndices, in that order.
    /// </summary>
    public static Result Export(LabelTemplate template, DataSource? data, IReadOnlyList<int> rowIndices, int copiesPerLabel, int dpi)
    {
        var sb = new StringBuilder();
        var warnings = new List<string>();
        // Zero or negative copies are raised to 1, so the counter step and LabelCount below never
        // collapse to zero.
        copiesPerLabel = Math.Max(1, copiesPerLabel);
        int labelCount = data is null ? 1 : rowIndices.Count;
        long counter = template.CounterStart;

        CollectStaticWarnings(template, warnings);

        for (int r = 0; r < labelCount; r++)
        {
            // RowIndex is -1 when there is no data source, marking that no row is bound.
            var ctx = new MergeContext
            {
                Data = data,
                RowIndex = data is null ? -1 : rowIndices[r],
                Counter = counter,
                CounterPadding = template.CounterPadding,
            };
            AppendLabel(sb, template, ctx, dpi, copiesPerLabel, warnings);
            // The counter advances by step times copies per row, because ^PQ repeats the block
            // without changing its data; start 100, step 1, 3 copies gives rows at 100 and 103,
            // and NextCounter 106 after two rows.
            counter += (long)template.CounterStep * copiesPerLabel;
        }

        // LabelCount counts physical labels: 4 rows at 2 copies reports 8.
        return new Result { Zpl = sb.ToString(), LabelCount = labelCount * copiesPerLabel, NextCounter = counter }
            .WithWarnings(warnings);
    }

    /// <summary>
    /// Distinct collapses the image warnings that AppendLabel adds once per row into a single entry
    /// each.
    /// </summary>
    static Result WithWarnings(this Result r, List<string> warnings)
    {
        foreach (var w in warnings.Distinct()) r.Warnings.Add(w);
        return r;
    }

    /// <summary>
    /// Inspects the template only, not row data, and adds one warning per design feature that the
    /// ZPL output cannot reproduce.
    /// </summary>
    static void CollectStaticWarnings(LabelTemplate template, List<string> warnings)
    {
        // The wording of the spot-layer warning depends on the licence flag AllPrinterFeatures.
        if (template.Elements.Any(e => e.Layer != LayerType.Standard))
            warnings.Add(Licensing.StudioLicense.Current.AllPrinterFeatures
                ? "Spot-layer elements are exported as standard (black) fields — ZPL has no spot channel. Use the Windows-driver spot-pass printing for the Pro9 White/Clear workflow."
                : "Spot-layer elements are exported as standard (black) fields — ZPL has no spot channel.");
        if (template.Elements.Any(e => e.RotationDeg != 0))
            warnings.Add("Rotated fields anchor at the element's top-left in ZPL, which differs slightly from the designer's box model — verify placement on a test label.");
        // Any non-blank fill, or a stroke whose string is not exactly "#000000", triggers the
        // colour warning.
        if (template.Elements.OfType<ShapeElement>().Any(s => !string.IsNullOrWhiteSpace(s.FillColour) || s.StrokeColour != "#000000"))
            warnings.Add("ZPL prints shapes in black; colours come from the ColorWorks band/graphic workflow (e.g. the Label Agent's colour bands).");
        if (template.Elements.OfType<TextElement>().Any(t => t.Bold || t.Italic))
            warnings.Add("Bold/italic have no ZPL equivalent in the built-in scalable font; exported as regular weight.");
        if (template.Elements.OfType<TextElement>().Any(t => Math.Abs(t.CurveDegrees) >= 1))
            warnings.Add("Curved text has no ZPL equivalent — it is exported as STRAIGHT text (v0.9.26). Driver printing renders the curve; for ZPL workflows needing the curve, export the label as a PNG and print it as a graphic.");
        if (template.Elements.Any(e => e.OpacityPct < 100))
            warnings.Add("Element opacity has no ZPL equivalent — semi-transparent elements print solid in ZPL. Driver printing (and the Agent's graphic workflow) honours opacity.");
        if (template.Elements.OfType<ImageElement>().Any(i => i.IsCropped))
            warnings.Add("Image crop is not applied to ^XGE stored-graphic recalls — store the graphic pre-cropped for ZPL printing. Driver printing applies the crop.");
    }

    static void AppendLabel(StringBuilder sb, LabelTemplate t, MergeContext ctx, int dpi, int copies, List<string> warnings)
    {
        // Millimetres to dots, rounded: 50 mm at 203 dpi is 399.6, which gives 400.
        static int Dot(double mm, int dpi) => (int)Math.Round(mm * dpi / 25.4);

        sb.Append("^XA");
        // ^CI28 makes the printer read field data as UTF-8, so non-ASCII text passes through
        // Escape unchanged.
        sb.Append("^CI28");                                // UTF-8 input
        sb.Append("^LH0,0");

        // Print width and label length come from the media size, not from the elements.
        sb.Append($"^PW{Dot(t.Media.WidthMm, dpi)}");
        sb.Append($"^LL{Dot(t.Media.HeightMm, dpi)}");

        sb.AppendLine();

        foreach (var el in t.Elements)
        {
            // Elements hidden in the designer, or rejected by LabelRenderer.IsVisibleFor for this
            // row's context, emit nothing.
            if (el.Hidden || !Rendering.LabelRenderer.IsVisibleFor(el, ctx)) continue;
            int x = Dot(el.XMm, dpi), y = Dot(el.YMm, dpi);
            // Only exact 90, 180 and 270 map to ZPL rotation letters; any other angle, such as 45,
            // is written unrotated as N.
            char rot = el.RotationDeg switch { 90 => 'R', 180 => 'I', 270 => 'B', _ => 'N' };
            // At 90 or 270 degrees the field box is laid out along the rotated axes, so width and
            // height are swapped before conversion.
            bool swapped = el.RotationDeg is 90 or 270;
            int boxW = Dot(swapped ? el.HeightMm : el.WidthMm, dpi);
            int boxH = Dot(swapped ? el.WidthMm : el.HeightMm, dpi);

            switch (el)
            {
                case TextElement tx:
                    {
                        string value = ctx.Resolve(tx.Binding, tx.Text);
                        // An empty resolved value skips the element entirely, leaving no empty
                        // field on the label.
                        if (value.Length == 0) break;
                        // Points to dots at 72 points per inch, at least 6: 10 pt at 203 dpi is
                        // 28.2, which gives 28.
                        int fontPx = Math.Max(6, (int)Math.Round(tx.FontSizePt * dpi / 72.0));
                        // How many lines fit in the box height: a 90-dot box with 28-dot text
                        // allows 3 lines, and never fewer than 1.
                        int maxLines = Math.Max(1, boxH / Math.Max(1, fontPx));
                        char justify = tx.Alignment switch { TextAlign.Center => 'C', TextAlign.Right => 'R', _ => 'L' };
                        sb.Append($"^FO{x},{y}^A0{rot},{fontPx},0");
                        sb.Append($"^FB{Math.Max(1, boxW)},{maxLines},0,{justify},0");
                        // ^FH_ makes underscore the hex-escape marker inside ^FD, which is why
                        // Escape encodes underscore, caret and tilde as _XX codes.
                        sb.Append($"^FH_^FD{Escape(value, forFieldBlock: true)}^FS");
                        sb.AppendLine();
                        break;
                    }
                case BarcodeElement b:
                    {
                        string value = ctx.Resolve(b.Binding, b.Value);
                        if (value.Length == 0) break;
                        AppendBarcode(sb, b, value, x, y, rot, boxW, boxH, mm => Dot(mm, dpi));
                        break;
                    }
                case ImageElement img:
                    {
                        // Only the sanitized name is used for the recall; a name with no letters
                        // or digits counts as missing.
                        string name = SanitizeGraphicName(img.Name);
                        if (name.Length == 0)
                        {
                            warnings.Add($"An image element has no Name — give it one and store the matching PNG on the printer/Agent (recalled via ^XGE:NAME.PNG).");
                            break;
                        }
                        // This warning is added for every row; WithWarnings later keeps one copy.
                        warnings.Add($"Image '{name}' is recalled from printer/Agent storage as ^XGE:{name}.PNG — ensure the graphic is stored there at the correct size.");
                        sb.Append($"^FO{x},{y}^XGE:{name}.PNG,1,1^FS");
                        sb.AppendLine();
                        break;
                    }
                case ShapeElement s:
                    {
                        AppendShape(sb, s, x, y, boxW, boxH, mm => Dot(mm, dpi));
                        break;
                    }
            }
        }

        // ^PQ makes the printer repeat this exact block, so all copies carry the same counter
        // value.
        sb.Append($"^PQ{Math.Max(1, copies)}");
        sb.AppendLine("^XZ");
    }

    /// <summary>
    /// Writes one barcode field; D converts millimetres to dots at the caller's dpi.
    /// </summary>
    static void AppendBarcode(StringBuilder sb, BarcodeElement b, string value, int x, int y, char rot, int boxW, int boxH, Func<double, int> D)
    {
        // human-readable below the bars for linear symbologies; hidden otherwise
        char hr = b.ShowHumanReadable ? 'Y' : 'N';
        // For linear codes with text shown, 3.5 mm (28 dots at 203 dpi) is reserved under the
        // bars; the bar height never drops below 8 dots.
        int barH = Math.Max(8, boxH - (b.ShowHumanReadable && !b.Is2D ? D(3.5) : 0));
        // forFieldBlock false turns line breaks into spaces, since barcode data has no line-break
        // code.
        string safe = Escape(value, forFieldBlock: false);

        switch (b.Symbology)
        {
            case BarcodeSymbology.Code128:
            {
                // Module width is the box width divided by an estimated module count: 10
                // characters give 165 modules, and a 400-dot box gives module 2.
                int module = ModuleFor(boxW, 11 * value.Length + 55);
                sb.Append($"^BY{module},3,{barH}^FO{x},{y}^BC{rot},{barH},{hr},N,N^FH_^FD{safe}^FS");
                break;
            }
            case BarcodeSymbology.Code39:
            {
                int module = ModuleFor(boxW, 16 * (value.Length + 2));
                sb.Append($"^BY{module},3,{barH}^FO{x},{y}^B3{rot},N,{barH},{hr},N^FH_^FD{safe}^FS");
                break;
            }
            case BarcodeSymbology.EAN13:
                sb.Append($"^BY{ModuleFor(boxW, 113)},3,{barH}^FO{x},{y}^BE{rot},{barH},{hr},N^FH_^FD{safe}^FS");
                break;
            case BarcodeSymbology.EAN8:
                sb.Append($"^BY{ModuleFor(boxW, 81)},3,{barH}^FO{x},{y}^B8{rot},{barH},{hr},N^FH_^FD{safe}^FS");
                break;
            case BarcodeSymbology.UPCA:
                sb.Append($"^BY{ModuleFor(boxW, 113)},3,{barH}^FO{x},{y}^BU{rot},{barH},{hr},N,Y^FH_^FD{safe}^FS");
                break;
            case BarcodeSymbology.ITF14:
            {
                int module = ModuleFor(boxW, 18 * value.Length + 20);
                // The printer adds the Mod 10 check digit to 13 digits, making the 14 of ITF-14.
                sb.Append($"^BY{module},3,{barH}^FO{x},{y}^B2{rot},{barH},{hr},N,{(value.Length == 13 ? "Y" : "N")}^FH_^FD{safe}^FS");
                break;
            }
            case BarcodeSymbology.QRCode:
            {
                // Cell size comes from the shorter box side divided by 29 and clamped to 2..10: a
                // 200-dot box gives 6.
                int cell = Math.Clamp(Math.Min(boxW, boxH) / 29, 2, 10);
                // The QA, prefix on the data is the ^BQ mode header that selects error correction
                // and automatic input.
                sb.Append($"^FO{x},{y}^BQ{rot},2,{cell}^FH_^FDQA,{safe}^FS");
                break;
            }
            case BarcodeSymbology.DataMatrix:
            {
                // Same approach with divisor 24 and range 2..12; 200 dots gives 8.
                int cell = Math.Clamp(Math.Min(boxW, boxH) / 24, 2, 12);
                sb.Append($"^FO{x},{y}^BX{rot},{cell},200^FH_^FD{safe}^FS");
                break;
            }
            case BarcodeSymbology.PDF417:
            {
                // PDF417 row height scales from the bar height: 120 dots gives 6, clamped to
                // 2..10.
                int m = Math.Clamp(barH / 20, 2, 10);
                sb.Append($"^FO{x},{y}^B7{rot},{m},0^FH_^FD{safe}^FS");
                break;
            }
        }

        sb.AppendLine();
    }

    static void AppendShape(StringBuilder sb, ShapeElement s, int x, int y, int boxW, int boxH, Func<double, int> D)
    {
        // Stroke width in dots, never below 1, so a zero stroke still prints a hairline.
        int thick = Math.Max(1, D(s.StrokeWidthMm));
        bool filled = !string.IsNullOrWhiteSpace(s.FillColour);

        switch (s.Kind)
        {
            case ShapeKind.Rectangle:
            {
                // A ^GB border as thick as the shorter side fills the whole box, which is how a
                // filled shape is drawn in black.
                int width = filled ? Math.Min(boxW, boxH) : thick;
                double min = Math.Min(s.WidthMm, s.HeightMm);
                // The corner radius is scaled to ZPL's 0..8 rounding range relative to half the
                // shorter side: 20×10 mm with a 2 mm radius gives 2/5×8=3.2, which gives 3.
                int radius = min <= 0 ? 0 : Math.Clamp((int)Math.Round(s.CornerRadiusMm / (min / 2.0) * 8.0), 0, 8);
                sb.Append($"^FO{x},{y}^GB{boxW},{boxH},{width},B,{radius}^FS");
                break;
            }
            case ShapeKind.Ellipse:
            {
                int width = filled ? Math.Min(boxW, boxH) : thick;
                sb.Append($"^FO{x},{y}^GE{boxW},{boxH},{width},B^FS");
                break;
            }
            case ShapeKind.Line:
                // A line is drawn as a thin box centred vertically in the element: boxH 40 and
                // thickness 4 put it at y+18.
                sb.Append($"^FO{x},{y + Math.Max(0, boxH / 2 - thick / 2)}^GB{boxW},{thick},{thick}^FS");
                break;
            default:
                // ZPL has no primitive for other shapes — box fallback.
                sb.Append($"^FX BRATEDEX: {s.Kind} approximated as rectangle (no ZPL primitive; use driver printing for the exact shape)^FS");
                int w = filled ? Math.Min(boxW, boxH) : thick;
                sb.Append($"^FO{x},{y}^GB{boxW},{boxH},{w},B,0^FS");
                break;
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Module width stays within 2..10 dots, so a narrow box still gets module 2 even if the code
    /// then overruns it.
    /// </summary>
    static int ModuleFor(int boxWidthDots, int approxModules) => Math.Clamp(boxWidthDots / Math.Max(1, approxModules), 2, 10);

    /// <summary>Escapes field data for ZPL: tilde/caret and <c>_</c> (used by ^FH hex escape).</summary>
    internal static string Escape(string value, bool forFieldBlock)
    {
        var sb = new StringBuilder(value.Length);
        // CRLF is first folded to LF so one line break becomes one break code, not two; a lone CR
        // passes through unchanged.
        var normalized = value.Replace("\r\n", "\n");
        foreach (char c in normalized)
        {
            switch (c)
            {
                // Hex codes of the literal characters, read back by the printer through the ^FH_
                // marker.
                case '_':  sb.Append("_5F"); break;
                case '^':  sb.Append("_5E"); break;
                case '~':  sb.Append("_7E"); break;
                case '\n': sb.Append(forFieldBlock ? @"\&" : " "); break;   // \& = CR/LF inside ^FD…^FS
                default:   sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>Graphic names conventionally contain no spaces or dashes: uppercase alnum, max 16 chars.</summary>
    internal static string SanitizeGraphicName(string name)
    {
        // Null, empty or whitespace names return empty, which the image branch treats as a missing
        // name.
        if (string.IsNullOrWhiteSpace(name)) return "";
        // Keeps letters and digits only and uppercases them: "my-logo 2" becomes "MYLOGO2"; longer
        // results are cut to 16 characters.
        var clean = new string(name.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return clean.Length <= 16 ? clean : clean[..16];
    }
}
