/*
 * The printer models, media and job options that EscLabel turns into ESC/Label codes, and the two
 * settings records its block builders read. Each enum has exactly the members EscLabel's code
 * tables index, so adding one means adding its wire code there as well.
 */
namespace Bratedex.PrinterControl;

/// <summary>
/// The ColorWorks series EscLabel knows. CW_C4000 is the zero value, the model a caller falls back
/// to with <c>default</c>.
/// </summary>
public enum PrinterModel { CW_C4000, CW_C6000, CW_C6500, CW_C8000 }

/// <summary>Media form (^S(CLM,F).</summary>
public enum MediaForm { DieCutLabel, ContinuousLabel, ContinuousPaper, Tag, Wristband }

/// <summary>Media coating type (^S(CLM,T).</summary>
public enum MediaCoatingType { PlainPaper, MattePaper, Synthetic, GlossyPaper, GlossyFilm, HighGlossyPaper, TexturePaper, Wristband }

/// <summary>How the printer finds the start of each label (^S(CLM,D).</summary>
public enum MediaDetection { Gap, BlackMark, NoMark, TagHole }

/// <summary>Where the media is fed from (^S(CLM,P).</summary>
public enum MediaSource { InternalSupply, ExternalSupply }

/// <summary>How the media is supplied (^S(CLM,S): on a roll or fanfolded.</summary>
public enum MediaShape { RollPaper, FanfoldPaper }

/// <summary>Print quality step (^S(CPC,Q), from fastest to finest.</summary>
public enum PrintQuality { MaxSpeed, Speed, Normal, Quality, MaxQuality }

/// <summary>What the printer does after a label (^S(CMP,M).</summary>
public enum CutMode { NoCutStopAtCutPosition, NoCutStopAtPeelPosition, Rewind, Cut }

/// <summary>When the buzzer sounds (^S(CUB,S).</summary>
public enum BuzzerMode { None, AfterEachLabel, AfterLastLabel }

/// <summary>Colour correction (^S(CPC,C).</summary>
public enum ColourCorrection { EpsonVividColour, EpsonPreferredColour, None }

/// <summary>
/// Settings sent in front of each job by EscLabel.BuildJobSettingsBlock. A null value is left as
/// the printer has it.
/// </summary>
public sealed class JobSettings
{
    /// <summary>Declared print resolution, and the resolution every millimetre value is turned into
    /// dots at. 600 dpi, the printer's own dot grid (the one print-start adjustments always use).</summary>
    public int FormatDpi { get; set; } = 600;
    /// <summary>The grid the ZPL that follows is laid out on (^S(CLR,Z).</summary>
    public int ZplGridDpi { get; set; }
    public double? WidthMm { get; set; }
    public double? LengthMm { get; set; }
    public double? GapBetweenLabelsMm { get; set; }
    public double? LeftGapMm { get; set; }
    /// <summary>CW-C8000 series only.</summary>
    public double? RightGapMm { get; set; }
    /// <summary>CW-C8000 series only.</summary>
    public double? TagHoleToEdgeMm { get; set; }
    public MediaCoatingType? Coating { get; set; }
    public PrintQuality? Quality { get; set; }
    public ColourCorrection? Colour { get; set; }
    public CutMode? Cut { get; set; }
    public BuzzerMode? Buzzer { get; set; }
}

/// <summary>
/// Settings the printer keeps between jobs, written by EscLabel.BuildStoredSettingsBlock. A null
/// value is left as the printer has it.
/// </summary>
public sealed class StoredSettings
{
    public MediaForm? Form { get; set; }
    public MediaDetection? Detection { get; set; }
    public MediaSource? Source { get; set; }
    public MediaShape? Shape { get; set; }
    /// <summary>Print-start adjustment in mm, sent as 600 dpi dots; may be negative.</summary>
    public double? PrintStartVerticalMm { get; set; }
    public double? PrintStartHorizontalMm { get; set; }
    /// <summary>Saves the settings in the printer (^JUS) so they outlast a restart.</summary>
    public bool Persist { get; set; }
}
