/*
 * Converts label-printer settings into ESC/Label command text and turns the printer's ^S echoes
 * back into readable descriptions, with no I/O of its own. Enum-to-code tables feed the two block
 * builders, which emit one ^S command per set value between ^XA and ^XZ and convert millimetres to
 * dots along the way. A capability record per model and a per-model, per-media-form layout table
 * drive the two validators, which return warning strings instead of throwing, so a caller can show
 * them before a block is sent. On the reply side, ParseResponse splits an echo into key and value,
 * DescribeResponse labels it and InferModel maps a model-name reply to a PrinterModel. No shown
 * method writes to the tables, so every result depends only on the arguments.
 */
using System.Text;

namespace Bratedex.PrinterControl;

/// <summary>
/// Pure translation between Epson colour-label-printer settings and the ESC/Label configuration
/// commands. No I/O: builds the ^S byte strings and parses the ^S echoes of ~H queries.
/// Model-specific rules are gated by the capability table below rather than applying one model's
/// rules to every model.
/// </summary>
public static class EscLabel
{
    // coating → Epson media-type code.
    private static readonly Dictionary<MediaCoatingType, string> CoatingCodes = new() {
        [MediaCoatingType.PlainPaper]     = "P1",
        [MediaCoatingType.MattePaper]     = "M1",
        [MediaCoatingType.Synthetic]      = "S1",
        [MediaCoatingType.GlossyPaper]    = "G1",
        [MediaCoatingType.GlossyFilm]     = "GS1",
        [MediaCoatingType.HighGlossyPaper] = "PG1",
        [MediaCoatingType.TexturePaper]   = "T1",
        [MediaCoatingType.Wristband]      = "WB1",
    };

    // Coating family prefixes; CoatingCode() appends the variant (clamped to 1–3) and DescribeResponse()
    // maps an echoed code back to its family.
    private static readonly Dictionary<MediaCoatingType, string> CoatingFamilies = new() {
        [MediaCoatingType.PlainPaper]     = "P",
        [MediaCoatingType.MattePaper]     = "M",
        [MediaCoatingType.Synthetic]      = "S",
        [MediaCoatingType.GlossyPaper]    = "G",
        [MediaCoatingType.GlossyFilm]     = "GS",
        [MediaCoatingType.HighGlossyPaper] = "PG",
        [MediaCoatingType.TexturePaper]   = "T",
        [MediaCoatingType.Wristband]      = "WB",
    };

    // CPC,Q (print quality)
    private static readonly Dictionary<PrintQuality, string> QualityCodes = new() {
        [PrintQuality.MaxSpeed]  = "D",
        [PrintQuality.Speed]     = "S",
        [PrintQuality.Normal]    = "N",
        [PrintQuality.Quality]   = "Q",
        [PrintQuality.MaxQuality] = "M",
    };

    /// <summary>
    /// Wire codes for ^S(CMP,M. BuildJobSettingsBlock indexes this map directly, so every CutMode
    /// value needs an entry or building throws KeyNotFoundException; which modes a model accepts is
    /// kept in ModelCapabilities.SupportedCutModes, not here.
    /// </summary>
    private static readonly Dictionary<CutMode, string> CutCodes = new() {
        [CutMode.NoCutStopAtCutPosition]  = "T",
        [CutMode.NoCutStopAtPeelPosition] = "P",
        [CutMode.Rewind]                  = "R",
        [CutMode.Cut]                     = "C",
    };

    // CUB,S (buzzer timing): N=None, E=AfterEachLabel, L=AfterLastLabel.
    private static readonly Dictionary<BuzzerMode, string> BuzzerCodes = new() {
        [BuzzerMode.None]           = "N",
        [BuzzerMode.AfterEachLabel]  = "E",
        [BuzzerMode.AfterLastLabel]  = "L",
    };

    // CPC,C (colour correction)
    private static readonly Dictionary<ColourCorrection, string> ColourCodes = new() {
        [ColourCorrection.EpsonVividColour]   = "V",
        [ColourCorrection.EpsonPreferredColour] = "N",
        [ColourCorrection.None]                = "D",
    };

    // CLM,F (form) — only accepted on models where Capabilities.SupportsFormCommand is set.
    private static readonly Dictionary<MediaForm, string> FormCodes = new() {
        [MediaForm.DieCutLabel]     = "DL",
        [MediaForm.ContinuousLabel] = "CL",
        [MediaForm.ContinuousPaper] = "CP",
        [MediaForm.Tag]             = "TG",
        [MediaForm.Wristband]       = "WB",
    };

    /// <summary>
    /// Wire codes for ^S(CLM,D, sent through Verified by BuildStoredSettingsBlock. DescribeResponse
    /// holds the reverse mapping for the same four letters, so a new detection code has to be added
    /// in both places for its echo to be described.
    /// </summary>
    private static readonly Dictionary<MediaDetection, string> DetectionCodes = new() {
        [MediaDetection.Gap]     = "W",
        [MediaDetection.BlackMark] = "M",
        [MediaDetection.NoMark]   = "N",
        [MediaDetection.TagHole]  = "H",
    };

    // CLM,P (source)
    private static readonly Dictionary<MediaSource, string> SourceCodes = new() {
        [MediaSource.InternalSupply] = "IR",
        [MediaSource.ExternalSupply] = "ER",
    };

    /// <summary>
    /// Wire codes for ^S(CLM,S. Neither validator checks shape or source against the model, because
    /// ModelCapabilities has no fields for them.
    /// </summary>
    private static readonly Dictionary<MediaShape, string> ShapeCodes = new() {
        [MediaShape.RollPaper]    = "RP",
        [MediaShape.FanfoldPaper] = "FP",
    };

    // coating sets by model generation: only the CW-C4000 series supports Wristband; CW-C6000/C6500/C8000 lack it.
    private static readonly MediaCoatingType[] CoatingsWithWristband = {
        MediaCoatingType.PlainPaper, MediaCoatingType.MattePaper, MediaCoatingType.Synthetic, MediaCoatingType.TexturePaper,
        MediaCoatingType.Wristband,
        MediaCoatingType.GlossyPaper, MediaCoatingType.GlossyFilm, MediaCoatingType.HighGlossyPaper,
    };
    /// <summary>
    /// The same list without Wristband. ValidateJobSettings warns when a job's coating is missing
    /// from the selected model's array.
    /// </summary>
    private static readonly MediaCoatingType[] CoatingsWithoutWristband = {
        MediaCoatingType.PlainPaper, MediaCoatingType.MattePaper, MediaCoatingType.Synthetic, MediaCoatingType.TexturePaper,
        MediaCoatingType.GlossyPaper, MediaCoatingType.GlossyFilm, MediaCoatingType.HighGlossyPaper,
    };
    /// <summary>
    /// Every model entry whose cut modes are unrestricted shares this array by reference, and
    /// arrays are mutable, so writing into this one would change all of those models at once.
    /// </summary>
    private static readonly CutMode[] AllCutModes = {
        CutMode.NoCutStopAtCutPosition, CutMode.NoCutStopAtPeelPosition, CutMode.Rewind, CutMode.Cut,
    };
    /// <summary>
    /// Shared the same way for buzzer modes; a model with narrower buzzer support gets its own
    /// array instead.
    /// </summary>
    private static readonly BuzzerMode[] AllBuzzerModes = {
        BuzzerMode.None, BuzzerMode.AfterEachLabel, BuzzerMode.AfterLastLabel,
    };

    /// <summary>Per-model ESC/Label capability matrix. Gates every model-specific rule the validation/settings/
    /// builder UI uses, rather than blanket-applying the CW-C4000 model to every model.</summary>
    public sealed record ModelCapabilities(
        string DisplayName,
        bool SupportsQualityCommand,
        bool SupportsFormCommand,
        bool SupportsRightGap,
        bool SupportsTagHoleDistance,
        MediaForm[] SupportedForms,
        MediaDetection[] SupportedDetections,
        MediaCoatingType[] SupportedCoatings,
        CutMode[] SupportedCutModes,
        BuzzerMode[] SupportedBuzzerModes,
        double PrintStartVerticalRangeMm,
        double PrintStartHorizontalRangeMm);

    /// <summary>Capabilities of each supported printer model.</summary>
    public static readonly IReadOnlyDictionary<PrinterModel, ModelCapabilities> Capabilities =
        new Dictionary<PrinterModel, ModelCapabilities>
        {
            [PrinterModel.CW_C4000] = new ModelCapabilities(
                "CW-C4000 series",
                SupportsQualityCommand: true,
                SupportsFormCommand: true,
                SupportsRightGap: false,
                SupportsTagHoleDistance: false,
                SupportedForms: new[] { MediaForm.DieCutLabel, MediaForm.ContinuousLabel, MediaForm.ContinuousPaper, MediaForm.Wristband },
                SupportedDetections: new[] { MediaDetection.Gap, MediaDetection.BlackMark, MediaDetection.NoMark },
                SupportedCoatings: CoatingsWithWristband,
                SupportedCutModes: AllCutModes,
                SupportedBuzzerModes: AllBuzzerModes,
                PrintStartVerticalRangeMm: 10.9,
                PrintStartHorizontalRangeMm: 1.5),
            [PrinterModel.CW_C6000] = new ModelCapabilities(
                "CW-C6000 series",
                SupportsQualityCommand: true,
                SupportsFormCommand: false,
                SupportsRightGap: false,
                SupportsTagHoleDistance: false,
                SupportedForms: new[] { MediaForm.DieCutLabel, MediaForm.ContinuousLabel, MediaForm.ContinuousPaper },
                SupportedDetections: new[] { MediaDetection.Gap, MediaDetection.BlackMark, MediaDetection.NoMark },
                SupportedCoatings: CoatingsWithoutWristband,
                SupportedCutModes: AllCutModes,
                SupportedBuzzerModes: AllBuzzerModes,
                PrintStartVerticalRangeMm: 10.9,
                PrintStartHorizontalRangeMm: 1.9),
            [PrinterModel.CW_C6500] = new ModelCapabilities(
                "CW-C6500 series",
                SupportsQualityCommand: true,
                SupportsFormCommand: false,
                SupportsRightGap: false,
                SupportsTagHoleDistance: false,
                SupportedForms: new[] { MediaForm.DieCutLabel, MediaForm.ContinuousLabel, MediaForm.ContinuousPaper },
                SupportedDetections: new[] { MediaDetection.Gap, MediaDetection.BlackMark, MediaDetection.NoMark },
                SupportedCoatings: CoatingsWithoutWristband,
                SupportedCutModes: AllCutModes,
                SupportedBuzzerModes: AllBuzzerModes,
                PrintStartVerticalRangeMm: 10.9,
                PrintStartHorizontalRangeMm: 1.9),
            [PrinterModel.CW_C8000] = new ModelCapabilities(
                "CW-C8000 series",
                SupportsQualityCommand: false,
                SupportsFormCommand: true,
                SupportsRightGap: true,
                SupportsTagHoleDistance: true,
                SupportedForms: new[] { MediaForm.DieCutLabel, MediaForm.ContinuousLabel, MediaForm.ContinuousPaper, MediaForm.Tag },
                SupportedDetections: new[] { MediaDetection.Gap, MediaDetection.BlackMark, MediaDetection.NoMark, MediaDetection.TagHole },
                SupportedCoatings: CoatingsWithoutWristband,
                SupportedCutModes: new[] { CutMode.NoCutStopAtCutPosition, CutMode.NoCutStopAtPeelPosition, CutMode.Cut },
                SupportedBuzzerModes: new[] { BuzzerMode.None, BuzzerMode.AfterLastLabel },
                PrintStartVerticalRangeMm: 2,
                PrintStartHorizontalRangeMm: 1),
        };

    /// <summary>Per-media-form printable layout range (mm).</summary>
    private sealed record LayoutRange(double MinW, double MaxW, double MinL, double MaxL,
        double MinGap, double MaxGap, double MinLeftGap, double MaxLeftGap,
        double[]? FixedLeftGaps = null);

    // C4000 left gap is fixed by media form: 0 or 2 mm for die-cut/continuous label, 0 mm otherwise.
    private static readonly double[] C4000LeftGaps02 = { 0, 2 };
    /// <summary>
    /// Single allowed left gap for forms that cannot be offset. ValidateJobSettings prints the
    /// allowed list, which gives "0 mm" here and "0 mm or 2 mm" for C4000LeftGaps02.
    /// </summary>
    private static readonly double[] C4000LeftGap0 = { 0 };

    /// <summary>
    /// Ranges in millimetres: width, length, gap between labels and left gap, each as a minimum and
    /// a maximum, per model and media form. Every model in Capabilities needs an entry here, and
    /// each inner map needs DieCutLabel, because ValidateJobSettings falls back to that form and
    /// indexes both maps without checking first.
    /// </summary>
    private static readonly Dictionary<PrinterModel, Dictionary<MediaForm, LayoutRange>> ModelLayoutRanges = new() {
        [PrinterModel.CW_C4000] = new() {
            [MediaForm.DieCutLabel]     = new LayoutRange(21.4, 108, 8, 406.4, 2, 6, 0, 2, C4000LeftGaps02),
            [MediaForm.ContinuousLabel] = new LayoutRange(21.4, 108, 8, 406.4, 0, 6, 0, 2, C4000LeftGaps02),
            [MediaForm.ContinuousPaper] = new LayoutRange(25.4, 108, 8, 406.4, 0, 6, 0, 0, C4000LeftGap0),
            [MediaForm.Wristband]       = new LayoutRange(25.4, 108, 8, 406.4, 0, 6, 0, 0, C4000LeftGap0),
        },
        [PrinterModel.CW_C6000] = new() {
            [MediaForm.DieCutLabel]     = new LayoutRange(21.4, 112, 8, 609.6, 2, 6, 0, 6),
            [MediaForm.ContinuousLabel] = new LayoutRange(21.4, 112, 8, 609.6, 0, 6, 0, 6),
            [MediaForm.ContinuousPaper] = new LayoutRange(21.4, 112, 8, 609.6, 0, 6, 0, 6),
        },
        [PrinterModel.CW_C6500] = new() {
            [MediaForm.DieCutLabel]     = new LayoutRange(21.4, 215.9, 8, 609.6, 2, 6, 0, 6),
            [MediaForm.ContinuousLabel] = new LayoutRange(21.4, 215.9, 8, 609.6, 0, 6, 0, 6),
            [MediaForm.ContinuousPaper] = new LayoutRange(21.4, 215.9, 8, 609.6, 0, 6, 0, 6),
        },
        [PrinterModel.CW_C8000] = new() {
            [MediaForm.DieCutLabel]     = new LayoutRange(21.4, 112, 8, 1016, 3, 6, 0, 6),
            [MediaForm.ContinuousLabel] = new LayoutRange(21.4, 112, 8, 1016, 0, 6, 0, 6),
            [MediaForm.ContinuousPaper] = new LayoutRange(21.4, 112, 8, 1016, 0, 6, 0, 6),
            [MediaForm.Tag]             = new LayoutRange(21.4, 112, 8, 300, 3, 6, 0, 30),
        },
    };

    // ^S(CPC,Q selectable levels, keyed by coating.
    private static readonly Dictionary<MediaCoatingType, PrintQuality[]> QualityMatrix = new() {
        [MediaCoatingType.PlainPaper]      = new[] { PrintQuality.MaxSpeed, PrintQuality.Speed, PrintQuality.Normal, PrintQuality.Quality },
        [MediaCoatingType.MattePaper]      = new[] { PrintQuality.MaxSpeed, PrintQuality.Speed, PrintQuality.Normal, PrintQuality.Quality },
        [MediaCoatingType.Synthetic]       = new[] { PrintQuality.MaxSpeed, PrintQuality.Speed, PrintQuality.Normal, PrintQuality.Quality },
        [MediaCoatingType.TexturePaper]    = new[] { PrintQuality.MaxSpeed, PrintQuality.Speed, PrintQuality.Normal, PrintQuality.Quality },
        [MediaCoatingType.Wristband]       = new[] { PrintQuality.MaxSpeed, PrintQuality.Speed, PrintQuality.Normal },
        [MediaCoatingType.GlossyPaper]     = new[] { PrintQuality.Normal, PrintQuality.Quality, PrintQuality.MaxQuality },
        [MediaCoatingType.GlossyFilm]      = new[] { PrintQuality.Normal, PrintQuality.Quality, PrintQuality.MaxQuality },
        [MediaCoatingType.HighGlossyPaper] = new[] { PrintQuality.Normal, PrintQuality.Quality, PrintQuality.MaxQuality },
    };

    /// <summary>~H query strings for reading printer settings back.</summary>
    public static class Query
    {
        /// <summary>
        /// Each query is "~H(" plus the key the printer echoes back, so ParseResponse on the reply
        /// yields exactly the key DescribeResponse switches on: "~H(CLM,F" → "^S(CLM,F,DL" →
        /// ("CLM,F", "DL").
        /// </summary>
        public const string MediaForm = "~H(CLM,F";
        public const string MediaDetection = "~H(CLM,D";
        public const string MediaSource = "~H(CLM,P";
        public const string MediaShape = "~H(CLM,S";
        public const string MediaCoating = "~H(CLM,T";
        public const string PrintQuality = "~H(CPC,Q";
        /// <summary>
        /// The ink model, ink status and maintenance-box queries sit outside StandardSet, and
        /// DescribeResponse has no cases for them, so their values come back unchanged.
        /// </summary>
        public const string InkModel = "~H(IMM";
        public const string InkStatus = "~H(QIQ";
        public const string MaintenanceBox = "~H(QMN";

        /// <summary>The media and print-quality getters read back by default.</summary>
        public static readonly string[] StandardSet = {
            MediaForm, MediaDetection, MediaSource, MediaShape, MediaCoating, PrintQuality,
        };
    }

    /// <summary>
    /// Family prefix plus one clamped digit, so (GlossyFilm, 5) gives "GS3" and (PlainPaper, 0)
    /// gives "P1". An unknown family throws KeyNotFoundException. BuildJobSettingsBlock does not
    /// call this method and always writes the variant-1 codes from CoatingCodes.
    /// </summary>
    public static string CoatingCode(MediaCoatingType family, int variant = 1)
        => CoatingFamilies[family] + Math.Clamp(variant, 1, 3);

    /// <summary>Human-readable meaning of a getter's echoed value, keyed exactly as the printer echoes it
    /// (e.g. ~H(CLM,F → ^S(CLM,F,&lt;value&gt;). Unknown values fall through to the raw value (an unknown
    /// print-quality character is flagged as undocumented), so this never masks a surprise reply.</summary>
    public static string DescribeResponse(string key, string value)
    {
        // Trimming and upper-casing both parts makes matching ignore case and stray whitespace.
        // The fallback arms still return the caller's original value, untrimmed.
        var k = key.Trim().ToUpperInvariant();
        var v = value.Trim().ToUpperInvariant();
        // Tuple patterns are tried from top to bottom, so the exact quality letters must come
        // before the ("CPC,Q", _) catch-all. For coatings, v[..^1] drops the last character and
        // must equal a family prefix exactly. "PG2" leaves "PG", which is HighGlossyPaper and not
        // "P", and becomes "HighGlossyPaper 2". "G12" leaves "G1", which matches no family, so the
        // raw value is returned. A one-character reply skips this arm.
        string label = (k, v) switch {
            ("CLM,F", "DL") => "Die-cut label",
            ("CLM,F", "CL") => "Continuous label",
            ("CLM,F", "CP") => "Continuous paper",
            ("CLM,F", "TG") => "Tag",
            ("CLM,F", "WB") => "Wristband",

            ("CLM,D", "W") => "Gap detection",
            ("CLM,D", "M") => "Black mark detection",
            ("CLM,D", "N") => "No detection",
            ("CLM,D", "H") => "Tag hole detection",

            ("CLM,P", "IR") => "Internal roll",
            ("CLM,P", "ER") => "External feed",

            ("CLM,S", "RP") => "Roll paper",
            ("CLM,S", "FP") => "Fanfold paper",

            ("CPC,Q", "D") => "Max Speed",
            ("CPC,Q", "S") => "Speed",
            ("CPC,Q", "N") => "Normal",
            ("CPC,Q", "Q") => "Quality",
            ("CPC,Q", "M") => "Max Quality",
            ("CPC,Q", _) => value + " (undocumented quality character — record it and add to the tables)",

            ("CLM,T", _) when v.Length >= 2 && CoatingFamilies.ContainsValue(v[..^1])
                => CoatingFamilies.First(f => f.Value == v[..^1]).Key + " " + v[^1],

            _ => value,
        };
        return label;
    }

    /// <summary>Label dimension (mm) → printer dots.</summary>
    public static int Dots(double mm, int dpi) => (int)Math.Round(mm * dpi / 25.4);

    /// <summary>Left/right gap in dots. A 2 mm gap maps to 24 dots at 300 dpi and to 48 dots at 600 dpi
    /// (scaled linearly for other resolutions); any other gap uses <see cref="Dots"/>.</summary>
    internal static int LeftGapDots(double mm, int dpi)
    {
        // Within 0.01 mm of 2, the fixed dot counts are used instead of rounding. At 600 dpi, 2 mm
        // would round to 47 dots (2 × 600 / 25.4 ≈ 47.24), but this path returns 48. A gap of 2.02
        // mm falls outside the tolerance and goes through Dots.
        if (Math.Abs(mm - 2d) >= 0.01) return Dots(mm, dpi);
        // Integer arithmetic: 600 dpi gives 48, 1200 gives 96, and 203 gives 48 × 203 / 600 = 16
        // after truncation. At 300 dpi the explicit 24 equals what the formula would give.
        return dpi == 300 ? 24 : 48 * dpi / 600;
    }

    /// <summary>Builds the ^XA…^XZ job-settings block: the resolution settings are always written, every
    /// other setting only when it has a value.</summary>
    public static string BuildJobSettingsBlock(JobSettings s)
    {
        var sb = new StringBuilder();
        // ^XA opens the block, and the three resolution commands follow unconditionally, so a
        // JobSettings with every optional value null still yields a block with three commands.
        sb.Append("^XA");
        // Both CLR,R and CLR,P take FormatDpi. Every later millimetre value is also converted with
        // FormatDpi, so the dot counts match the resolution declared here.
        sb.Append($"^S(CLR,R,{s.FormatDpi}");
        sb.Append($"^S(CLR,P,{s.FormatDpi}");
        // The grid resolution is independent of FormatDpi and is used for nothing else in this
        // block.
        sb.Append($"^S(CLR,Z,{s.ZplGridDpi}");
        // A width of 50 mm at 300 dpi gives 50 × 300 / 25.4 ≈ 590.55, written as ^S(CLS,P,591.
        // Math.Round uses banker's rounding, so an exact .5 goes to the even neighbour.
        if (s.WidthMm is { } w) sb.Append($"^S(CLS,P,{Dots(w, s.FormatDpi)}");
        if (s.LengthMm is { } l) sb.Append($"^S(CLS,L,{Dots(l, s.FormatDpi)}");
        if (s.GapBetweenLabelsMm is { } gap) sb.Append($"^S(CLS,C,{Dots(gap, s.FormatDpi)}");
        // Left and right gaps go through LeftGapDots, so a 2 mm gap is sent as the fixed 24 or 48
        // dots; the tag-hole distance uses plain Dots.
        if (s.LeftGapMm is { } lg) sb.Append($"^S(CLS,G,{LeftGapDots(lg, s.FormatDpi)}");
        // Written whenever it is set, whatever the model. Only ValidateJobSettings reports a model
        // without right-gap support; the builder never drops the value.
        if (s.RightGapMm is { } rg) sb.Append($"^S(CLS,R,{LeftGapDots(rg, s.FormatDpi)}"); // CW-C8000 only
        if (s.TagHoleToEdgeMm is { } th) sb.Append($"^S(CLS,T,{Dots(th, s.FormatDpi)}");   // CW-C8000 only
        // Coating and quality pass through Verified, while colour, cut and buzzer index their maps
        // directly. Either way, an enum value missing from its map stops the build with an
        // exception instead of emitting an empty code.
        if (s.Coating is { } c) sb.Append($"^S(CLM,T,{Verified(CoatingCodes, c)}");
        // Quality is written without regard to the model; whether the model accepts ^S(CPC,Q is
        // decided only in ValidateJobSettings.
        if (s.Quality is { } q) sb.Append($"^S(CPC,Q,{Verified(QualityCodes, q)}");
        if (s.Colour is { } col) sb.Append($"^S(CPC,C,{ColourCodes[col]}");
        if (s.Cut is { } cut) sb.Append($"^S(CMP,M,{CutCodes[cut]}");
        if (s.Buzzer is { } b) sb.Append($"^S(CUB,S,{BuzzerCodes[b]}");
        sb.Append("^XZ\n");
        return sb.ToString();
    }

    /// <summary>Builds the stored-settings block (media form, detection, source, shape and print-start
    /// adjustment); ^JUS is appended when the settings are to be persisted.</summary>
    public static string BuildStoredSettingsBlock(StoredSettings s)
    {
        var sb = new StringBuilder();
        // With every optional value null and Persist false, the result is just "^XA^XZ\n".
        sb.Append("^XA");
        // Form is emitted even for a model whose SupportsFormCommand is false; the warning for
        // that comes only from ValidateStoredSettings.
        if (s.Form is { } f) sb.Append($"^S(CLM,F,{Verified(FormCodes, f)}");
        if (s.Detection is { } d) sb.Append($"^S(CLM,D,{Verified(DetectionCodes, d)}");
        if (s.Source is { } src) sb.Append($"^S(CLM,P,{Verified(SourceCodes, src)}");
        if (s.Shape is { } sh) sb.Append($"^S(CLM,S,{Verified(ShapeCodes, sh)}");
        // The sign carries through the conversion: −1.5 mm becomes −1.5 × 600 / 25.4 ≈ −35.43,
        // written as ^S(CLE,T,-35.
        if (s.PrintStartVerticalMm is { } v) sb.Append($"^S(CLE,T,{Dots(v, 600)}"); // always 600 dpi
        if (s.PrintStartHorizontalMm is { } hz) sb.Append($"^S(CLE,M,{Dots(hz, 600)}");
        // Placed after every setting command and before ^XZ, so it follows all the settings
        // written above it in the same block.
        if (s.Persist) sb.Append("^JUS");
        sb.Append("^XZ\n");
        return sb.ToString();
    }

    /// <summary>Parse a getter's ^S(&lt;key&gt;,&lt;value&gt; echo into (key,value).</summary>
    public static (string Key, string Value)? ParseResponse(string line)
    {
        // Trimming first removes a trailing CR/LF left by a line-based reader. An empty or
        // whitespace-only line then fails the prefix test and yields null.
        line = line.Trim();
        if (!line.StartsWith("^S(")) return null;
        var body = line[3..];
        // Splitting at the last comma keeps a two-part key whole: "CLM,F,DL" splits at index 5
        // into ("CLM,F", "DL").
        var comma = body.LastIndexOf(',');
        // Rejects a body with no comma (−1), one starting with a comma (0) and one ending with a
        // comma, so the returned key and value are both non-empty.
        if (comma <= 0 || comma == body.Length - 1) return null;
        return (body[..comma], body[(comma + 1)..]);
    }

    /// <summary>Infer the model from a ~H(IMM reply (the model's name string, e.g. "CW-C4000-PRO").</summary>
    public static PrinterModel? InferModel(string? modelText)
    {
        // Null, empty and whitespace-only replies give null, as does text that names none of the
        // four series.
        if (string.IsNullOrWhiteSpace(modelText)) return null;
        // Upper-casing lets a lower-case reply such as "cw-c6500" still match.
        var t = modelText.ToUpperInvariant();
        // These are substring checks, so suffixes such as "-PRO" do not matter. If a reply
        // contained more than one series code, the earliest check in this order would win.
        if (t.Contains("C8000")) return PrinterModel.CW_C8000;
        if (t.Contains("C6500")) return PrinterModel.CW_C6500;
        if (t.Contains("C6000")) return PrinterModel.CW_C6000;
        if (t.Contains("C4000")) return PrinterModel.CW_C4000;
        return null;
    }

    /// <summary>Default CPC,Q per coating: plain paper and wristband → Speed, glossy paper/film and
    /// high-gloss → Quality, everything else → Normal.</summary>
    public static PrintQuality DefaultQualityFor(MediaCoatingType coating) => coating switch
    {
        MediaCoatingType.PlainPaper or
        MediaCoatingType.Wristband => PrintQuality.Speed,
        MediaCoatingType.GlossyPaper or MediaCoatingType.GlossyFilm or
        MediaCoatingType.HighGlossyPaper => PrintQuality.Quality,
        _ => PrintQuality.Normal,
    };

    /// <summary>Sanity-check per-job settings against the selected model's per-media-form ranges
    /// (see <see cref="LayoutRange"/>) and capabilities. Empty = all within range.</summary>
    public static List<string> ValidateJobSettings(JobSettings s, MediaForm? form = null, PrinterModel model = PrinterModel.CW_C4000)
    {
        var warnings = new List<string>();
        // Capabilities and ModelLayoutRanges are both indexed without TryGetValue, so a
        // PrinterModel value absent from either table throws KeyNotFoundException here.
        var caps = Capabilities[model];
        var ranges = ModelLayoutRanges[model];

        // When no form is given, the die-cut label ranges apply and no warning is added.
        var effectiveForm = form ?? MediaForm.DieCutLabel;
        if (form is { } f && !caps.SupportedForms.Contains(f))
        {
            // an unsupported form is validated against the die-cut label ranges.
            warnings.Add($"Media form {f} is not supported on the {caps.DisplayName}; validating against die-cut label ranges instead.");
            effectiveForm = MediaForm.DieCutLabel;
        }
        // If a supported form were left out of the model's layout map, it would be checked against
        // the die-cut ranges with no warning.
        var range = ranges.TryGetValue(effectiveForm, out var r) ? r : ranges[MediaForm.DieCutLabel];

        // Bounds are inclusive: for a die-cut label on the first model, widths of exactly 21.4 mm
        // and 108 mm pass, while 108.1 mm warns.
        if (s.WidthMm is { } w && (w < range.MinW || w > range.MaxW))
            warnings.Add($"Width {w:0.#} mm is outside the {caps.DisplayName} printable range {range.MinW:0.#}–{range.MaxW:0.#} mm for this media form.");
        if (s.LengthMm is { } l && (l < range.MinL || l > range.MaxL))
            warnings.Add($"Length {l:0.#} mm is outside the {caps.DisplayName} range {range.MinL:0.#}–{range.MaxL:0.#} mm (for longer output see long-format printing).");
        // A die-cut gap of 1 mm warns on every model, since their minimums are 2 or 3 mm, while 0
        // mm passes for continuous forms.
        if (s.GapBetweenLabelsMm is { } gap && (gap < range.MinGap || gap > range.MaxGap))
            warnings.Add($"Gap {gap:0.#} mm is outside the documented {caps.DisplayName} range {range.MinGap:0.#}–{range.MaxGap:0.#} mm for this media form.");
        if (s.LeftGapMm is { } lg)
        {
            // Where a form has fixed left gaps, only those values pass, within 0.01 mm, and
            // MinLeftGap/MaxLeftGap are not consulted. For a continuous label, 2 mm passes but 1
            // mm warns, even though it lies between the 0 and 2 mm bounds.
            if (range.FixedLeftGaps is { } fixedGaps)
            {
                if (!fixedGaps.Any(fg => Math.Abs(lg - fg) < 0.01))
                    warnings.Add($"Left gap is fixed at {string.Join(" or ", fixedGaps.Select(x => $"{x:0.#} mm"))} for this media form on the {caps.DisplayName} (got {lg:0.#} mm); the ^S(CLE,M print-start adjustment (±{caps.PrintStartHorizontalRangeMm:0.#} mm) is the supported way to shift horizontally.");
            }
            else if (lg < range.MinLeftGap || lg > range.MaxLeftGap)
            {
                warnings.Add($"Left gap {lg:0.#} mm is outside the {caps.DisplayName} range {range.MinLeftGap:0.#}–{range.MaxLeftGap:0.#} mm for this media form.");
            }
        }
        // Right gap has no range fields of its own. When the model supports it, the form's
        // left-gap bounds are reused: 0–30 mm for a tag and 0–6 mm for the other forms.
        if (s.RightGapMm is { } rg)
        {
            if (!caps.SupportsRightGap) warnings.Add("Right gap (^S(CLS,R) is not supported on the " + caps.DisplayName + " — CW-C8000 series only.");
            else if (rg < range.MinLeftGap || rg > range.MaxLeftGap) warnings.Add($"Right gap {rg:0.#} mm is outside the {caps.DisplayName} range {range.MinLeftGap:0.#}–{range.MaxLeftGap:0.#} mm for this media form.");
        }
        // The 0–306 mm bound is the same for every model that supports tag-hole distance and is
        // not taken from LayoutRange.
        if (s.TagHoleToEdgeMm is { } th)
        {
            if (!caps.SupportsTagHoleDistance) warnings.Add("Tag hole distance (^S(CLS,T) is not supported on the " + caps.DisplayName + " — CW-C8000 series only.");
            else if (th < 0 || th > 306) warnings.Add($"Tag hole distance {th:0.#} mm is outside the {caps.DisplayName} range 0–306 mm.");
        }
        // An unsupported coating is reported only here, because the quality check below skips
        // coatings that the model does not list.
        if (s.Coating is { } ct && !caps.SupportedCoatings.Contains(ct))
            warnings.Add($"{ct} is not a media coating type on the {caps.DisplayName}.");
        // This is an if/else-if chain. When the model has no quality command, that single warning
        // replaces the per-coating check, so an invalid coating-quality pair is not reported as
        // well.
        if (s.Quality is { } pq && !caps.SupportsQualityCommand)
            warnings.Add("Print quality (^S(CPC,Q) is not supported on the " + caps.DisplayName + " — quality there is governed by print-operation priority and resolution, not a quality step.");
        else if (s.Coating is { } co && s.Quality is { } q)
        {
            // QualityMatrix is indexed directly, so every coating in any model's SupportedCoatings
            // needs an entry there. GlossyPaper with Speed warns and names Quality, the default
            // from DefaultQualityFor; PlainPaper with MaxQuality warns and names Speed.
            if (caps.SupportedCoatings.Contains(co) && !QualityMatrix[co].Contains(q))
                warnings.Add($"{q} is not available for {co} on the {caps.DisplayName} (APG Table 4.5.1-1); the printer default for this coating is {DefaultQualityFor(co)}.");
        }
        // Cut and buzzer values are only checked for membership in the model's arrays. Only one
        // entry restricts them, so Rewind and AfterEachLabel are the only values that can warn.
        if (s.Cut is { } cm && !caps.SupportedCutModes.Contains(cm))
            warnings.Add($"Cut mode {cm} is not supported on the {caps.DisplayName}.");
        if (s.Buzzer is { } pb && !caps.SupportedBuzzerModes.Contains(pb))
            warnings.Add($"Buzzer timing {pb} is not supported on the {caps.DisplayName} (its ^S(CUB,S accepts None/AfterLastLabel only).");
        // Out-of-range values only add warnings; nothing in s is clamped or changed.
        return warnings;
    }

    /// <summary>Sanity-check optional stored (persistent) settings against the selected model
    /// (media form support, detection support and print-start ranges — see <see cref="ModelCapabilities"/>).</summary>
    public static List<string> ValidateStoredSettings(StoredSettings s, PrinterModel model = PrinterModel.CW_C4000)
    {
        var warnings = new List<string>();
        // As in ValidateJobSettings, a model missing from Capabilities throws
        // KeyNotFoundException.
        var caps = Capabilities[model];
        if (s.Form is { } f)
        {
            // The check that the command exists comes first, so an unsupported form on a model
            // without the form command gives one warning, not two.
            if (!caps.SupportsFormCommand) warnings.Add("Media form (^S(CLM,F) is not an ESC/Label setting on the " + caps.DisplayName + " — the command does not exist there.");
            else if (!caps.SupportedForms.Contains(f)) warnings.Add($"Media form {f} is not supported on the {caps.DisplayName}.");
        }
        // Detection is checked even on models that lack the form command.
        if (s.Detection is { } d && !caps.SupportedDetections.Contains(d))
            warnings.Add($"Media detection {d} is not supported on the {caps.DisplayName}.");
        // The range is symmetric about zero and inclusive: with a 2 mm vertical range, −2 and 2
        // pass and 2.1 warns. Millimetres are compared here, before BuildStoredSettingsBlock
        // converts them to 600 dpi dots.
        if (s.PrintStartVerticalMm is { } pv && Math.Abs(pv) > caps.PrintStartVerticalRangeMm)
            warnings.Add($"Vertical print-start adjustment {pv:0.0} mm is outside the {caps.DisplayName} range ±{caps.PrintStartVerticalRangeMm:0.#} mm.");
        // Horizontal ranges differ between models: 1.5 mm passes where the range is 1.9 mm and
        // warns where it is 1 mm.
        if (s.PrintStartHorizontalMm is { } ph && Math.Abs(ph) > caps.PrintStartHorizontalRangeMm)
            warnings.Add($"Horizontal print-start adjustment {ph:0.0} mm is outside the {caps.DisplayName} range ±{caps.PrintStartHorizontalRangeMm:0.#} mm.");
        return warnings;
    }

    /// <summary>
    /// Looks up value's wire code in map. A value with no entry throws KeyNotFoundException from
    /// the indexer.
    /// </summary>
    static string Verified<T>(Dictionary<T, string> map, T value) where T : notnull
    {
        return map[value] ?? throw new InvalidOperationException($"The ESC/Label parameter code for {typeof(T).Name}.{value} has not yet been " +
                "verified against the ESC/Label Command Reference Guide. Confirm the code and add it to the table in " +
                "EscLabel.cs — an unverified code must never reach a printer.");
    }
}
