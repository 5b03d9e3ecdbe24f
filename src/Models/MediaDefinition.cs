/*
 * Holds one label stock's geometry as bindable properties that raise change notifications through
 * the shared Set helper, so anything bound to them refreshes on each edit. Each numeric setter
 * clamps its input before storing it. A value read back can therefore differ from the one
 * assigned, and an assignment that clamps to the value already held raises nothing. The cut, fold
 * and perforation lists are never null, because their setters turn null into an empty list. Clone
 * builds a new instance through these same setters and copies each list element by element, so
 * editing the copy leaves the original alone.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Bratedex.LabelStudio.Models;

/// <summary>
/// The geometry of a roll / sheet of labels: the physical label, how it is cut out, and how the
/// labels are laid out across and down the web.
/// </summary>
public class MediaDefinition : ObservableObject
{
    /// <summary>
    /// Empty by default; when it is blank, ToString leaves it out and the summary starts with the
    /// description.
    /// </summary>
    public string BratedexCode
    {
        get => _bratedexCode;
        set => Set(ref _bratedexCode, value);
    }

    public string LabelType
    {
        get => _labelType;
        set => Set(ref _labelType, value);
    }

    public string Description
    {
        get => _description;
        set => Set(ref _description, value);
    }

    /// <summary>Label width, in mm (at least 5).</summary>
    public double WidthMm
    {
        get => _widthMm;
        // Values below 5 are raised to 5, so assigning 2 stores and reads back 5. If 5 is already
        // stored, that assignment raises no change notification.
        set => Set(ref _widthMm, Math.Max(5, value));
    }

    /// <summary>Label height, in mm (at least 5).</summary>
    public double HeightMm
    {
        get => _heightMm;
        set => Set(ref _heightMm, Math.Max(5, value));
    }

    /// <summary>Outer-boundary shape.</summary>
    public MediaShape Shape
    {
        get => _shape;
        set => Set(ref _shape, value);
    }

    /// <summary>Corner round radius for the outer boundary, in mm.</summary>
    public double CornerRadiusMm
    {
        get => _cornerRadiusMm;
        // Negative radii become 0. The setter does not compare the radius with the label's width
        // or height.
        set => Set(ref _cornerRadiusMm, Math.Max(0, value));
    }

    /// <summary>Gap between labels, in mm.</summary>
    public double GapMm
    {
        get => _gapMm;
        // Starts at 3 mm. Negatives are floored to 0, so a gap of zero means the labels touch.
        set => Set(ref _gapMm, Math.Max(0, value));
    }

    /// <summary>Offset, in mm, of the leftmost label column from the web's left edge.</summary>
    public double LeftOffsetMm
    {
        get => _leftOffsetMm;
        set => Set(ref _leftOffsetMm, Math.Max(0, value));
    }

    /// <summary>How many labels across. 1 = single-up.</summary>
    public int UpsAcrossCount
    {
        get => _upsAcrossCount;
        // Zero or negative counts become 1, so there is always at least one label across.
        set => Set(ref _upsAcrossCount, Math.Max(1, value));
    }

    /// <summary>Pitch between across-labels, in mm.</summary>
    public double UpsPitchXMm
    {
        get => _upsPitchXMm;
        // Floored at 0 with no upper bound. Nothing here relates the pitch to the label width or
        // to the across count.
        set => Set(ref _upsPitchXMm, Math.Max(0, value));
    }

    /// <summary>Left margin — where the first across-label starts, from the web's left edge.</summary>
    public double UpsLeftMarginMm
    {
        get => _upsLeftMarginMm;
        set => Set(ref _upsLeftMarginMm, Math.Max(0, value));
    }

    /// <summary>Recorded web width (across the feed), in mm. 0 = not set.</summary>
    public double WebWidthMm
    {
        get => _webWidthMm;
        // Negatives collapse to 0, the value that marks the web width as not set.
        set => Set(ref _webWidthMm, Math.Max(0, value));
    }

    /// <summary>How many labels down. 1 = single row.</summary>
    public int UpsDownCount
    {
        get => _upsDownCount;
        // Like the across count, this is floored at 1, so a grid is never empty.
        set => Set(ref _upsDownCount, Math.Max(1, value));
    }

    /// <summary>Pitch between down-labels, in mm.</summary>
    public double UpsPitchYMm
    {
        get => _upsPitchYMm;
        set => Set(ref _upsPitchYMm, Math.Max(0, value));
    }

    /// <summary>Top margin — where the first across-row starts, from the web's top edge.</summary>
    public double UpsTopMarginMm
    {
        get => _upsTopMarginMm;
        set => Set(ref _upsTopMarginMm, Math.Max(0, value));
    }

    /// <summary>Recorded web length (along the feed), in mm. 0 = not set.</summary>
    public double WebHeightMm
    {
        get => _webHeightMm;
        set => Set(ref _webHeightMm, Math.Max(0, value));
    }

    /// <summary>Background colour as a "#RRGGBB" / "#AARRGGBB" hex string (defaults to white).</summary>
    public string BackgroundColour
    {
        get => _backgroundColour;
        set => Set(ref _backgroundColour, value);
    }

    /// <summary>Cost of each label on this stock, in rand, rounded to 4 d.p. 0 = not costed.</summary>
    public double CostPerLabelRand
    {
        get => _costPerLabelRand;
        // Rounds first and then floors at zero, so 0.123456 is stored as 0.1235 and -2 is stored
        // as 0.
        set => Set(ref _costPerLabelRand, Math.Max(0, Math.Round(value, 4)));
    }

    /// <summary>Safe-print margin inside the label, in mm (0 to 25); 0 = off.</summary>
    public double SafeAreaMm
    {
        get => _safeAreaMm;
        // Math.Clamp keeps it within 0 to 25, so assigning 30 stores 25.
        set => Set(ref _safeAreaMm, Math.Clamp(value, 0, 25));
    }

    /// <summary>Waste strip above the label web, in mm; 0 = none.</summary>
    public double TopBandMm
    {
        get => _topBandMm;
        // Clamped to 0–100 mm, so assigning 150 stores 100. The bottom band uses the same range.
        set => Set(ref _topBandMm, Math.Clamp(value, 0, 100));
    }

    /// <summary>Waste strip below the label web, in mm; 0 = none.</summary>
    public double BottomBandMm
    {
        get => _bottomBandMm;
        set => Set(ref _bottomBandMm, Math.Clamp(value, 0, 100));
    }

    /// <summary>
    /// Inner cut shape; <see cref="MediaShape.None"/> for single-cut media. When not None, the
    /// media is double cut.
    /// </summary>
    public MediaShape InnerShape
    {
        get => _innerShape;
        set => Set(ref _innerShape, value);
    }

    /// <summary>Inner cut width, in mm. Ignored when <see cref="InnerShape"/> is None.</summary>
    public double InnerWidthMm
    {
        get => _innerWidthMm;
        // The floor here is 1 mm, lower than the 5 mm floor on the outer size. The setter does not
        // check the inner size against WidthMm or HeightMm.
        set => Set(ref _innerWidthMm, Math.Max(1, value));
    }

    /// <summary>Inner cut height, in mm. Ignored when <see cref="InnerShape"/> is None.</summary>
    public double InnerHeightMm
    {
        get => _innerHeightMm;
        set => Set(ref _innerHeightMm, Math.Max(1, value));
    }

    /// <summary>Corner round radius for the inner cut, in mm.</summary>
    public double InnerCornerRadiusMm
    {
        get => _innerCornerRadiusMm;
        set => Set(ref _innerCornerRadiusMm, Math.Max(0, value));
    }

    /// <summary>Manual X coordinate of the inner cut's left edge, in mm. Null = not set.</summary>
    public double? InnerXMm
    {
        get => _innerXMm;
        // Stored exactly as given, negatives included, because no clamp is applied; null means no
        // manual position is set.
        set => Set(ref _innerXMm, value);
    }

    /// <summary>Manual Y coordinate of the inner cut's top edge, in mm. Null = not set.</summary>
    public double? InnerYMm
    {
        get => _innerYMm;
        set => Set(ref _innerYMm, value);
    }

    /// <summary>Inner cut path, in millimetres. Null when unset.</summary>
    public string? InnerPathData
    {
        get => _innerPathData;
        // Empty or whitespace-only text is stored as null, so readers only need to check for null.
        // The outer path follows the same rule.
        set => Set(ref _innerPathData, string.IsNullOrWhiteSpace(value) ? null : value);
    }

    /// <summary>Outer-boundary path, in millimetres. Null when unset.</summary>
    public string? OuterPathData
    {
        get => _outerPathData;
        set => Set(ref _outerPathData, string.IsNullOrWhiteSpace(value) ? null : value);
    }

    /// <summary>Horizontal perforation lines, in mm.</summary>
    public List<double> HorizontalPerforationsMm
    {
        get => _horizontalPerforationsMm;
        // Assigning null stores a new empty list. Items added to or removed from the list later
        // change it in place and raise no change notification; only assigning a new list does.
        set => Set(ref _horizontalPerforationsMm, value ?? []);
    }

    /// <summary>Fold lines.</summary>
    public List<FoldLineMm> FoldLinesMm
    {
        get => _foldLinesMm;
        // Same null-to-empty rule as the perforation lists. Clone copies each fold line rather
        // than sharing it.
        set => Set(ref _foldLinesMm, value ?? []);
    }

    /// <summary>Cut-outs such as holes.</summary>
    public List<CutoutMm> CutoutsMm
    {
        get => _cutoutsMm;
        // The cut-outs, multi-cuts and open cuts all hold CutoutMm items, and each list gets its
        // own null-to-empty guard.
        set => Set(ref _cutoutsMm, value ?? []);
    }

    /// <summary>Multi-cuts.</summary>
    public List<CutoutMm> MultiCutsMm
    {
        get => _multiCutsMm;
        set => Set(ref _multiCutsMm, value ?? []);
    }

    /// <summary>Open cuts.</summary>
    public List<CutoutMm> OpenCutsMm
    {
        get => _openCutsMm;
        set => Set(ref _openCutsMm, value ?? []);
    }

    /// <summary>Vertical perforation lines, in mm.</summary>
    public List<double> VerticalPerforationsMm
    {
        get => _verticalPerforationsMm;
        set => Set(ref _verticalPerforationsMm, value ?? []);
    }

    /// <summary>True when the media has an inner cut.</summary>
    [JsonIgnore]
    public bool IsDoubleCut => InnerShape != MediaShape.None;

    /// <summary>A deep copy.</summary>
    public MediaDefinition Clone() => new()
    {
        BratedexCode = BratedexCode, LabelType = LabelType, Description = Description,
        WidthMm = WidthMm, HeightMm = HeightMm, Shape = Shape, CornerRadiusMm = CornerRadiusMm, GapMm = GapMm,
        LeftOffsetMm = LeftOffsetMm, CostPerLabelRand = CostPerLabelRand,
        UpsAcrossCount = UpsAcrossCount, UpsPitchXMm = UpsPitchXMm, UpsLeftMarginMm = UpsLeftMarginMm, WebWidthMm = WebWidthMm,
        UpsDownCount = UpsDownCount, UpsPitchYMm = UpsPitchYMm, UpsTopMarginMm = UpsTopMarginMm, WebHeightMm = WebHeightMm, BackgroundColour = BackgroundColour,
        InnerShape = InnerShape, InnerWidthMm = InnerWidthMm, InnerHeightMm = InnerHeightMm,
        InnerCornerRadiusMm = InnerCornerRadiusMm, InnerXMm = InnerXMm, InnerYMm = InnerYMm,
        InnerPathData = InnerPathData, OuterPathData = OuterPathData,
        SafeAreaMm = SafeAreaMm, TopBandMm = TopBandMm, BottomBandMm = BottomBandMm,
        HorizontalPerforationsMm = [..HorizontalPerforationsMm],
        FoldLinesMm = FoldLinesMm.ConvertAll(f => f.Clone()),
        CutoutsMm = CutoutsMm.ConvertAll(c => c.Clone()),
        MultiCutsMm = MultiCutsMm.ConvertAll(c => c.Clone()),
        OpenCutsMm = OpenCutsMm.ConvertAll(c => c.Clone()),
        VerticalPerforationsMm = [..VerticalPerforationsMm],
    };

    /// <summary>
    /// The 0.# format keeps at most one decimal. With the defaults the result is "Custom (100 × 150
    /// mm)"; double-cut stock also appends the inner size and the name of its shape.
    /// </summary>
    public override string ToString()
    {
        var size = IsDoubleCut
            ? $"{WidthMm:0.#} × {HeightMm:0.#} mm, {InnerWidthMm:0.#} × {InnerHeightMm:0.#} {InnerShape} inner"
            : $"{WidthMm:0.#} × {HeightMm:0.#} mm";
        // A blank code leaves out both the code and the dash, so the description comes first.
        return string.IsNullOrWhiteSpace(BratedexCode) ? $"{Description} ({size})" : $"{BratedexCode} — {Description} ({size})";
    }

    /// <summary>
    /// _shape starts at MediaShape's zero value. The initializers below give new stock as 100 × 150
    /// mm with 3 mm corners and gaps, one label across and down, a white background and the
    /// description Custom.
    /// </summary>
    private MediaShape _shape;
    private double _cornerRadiusMm = 3;
    private double _gapMm = 3;
    private double _leftOffsetMm;
    private double _upsPitchXMm, _upsLeftMarginMm, _webWidthMm;
    private double _upsPitchYMm, _upsTopMarginMm, _webHeightMm;
    private double _safeAreaMm, _topBandMm, _bottomBandMm;
    private double _costPerLabelRand;
    private string? _outerPathData;
    private string? _innerPathData;
    private string _bratedexCode = "", _labelType = "", _description = "Custom";
    private double _widthMm = 100, _heightMm = 150;
    private string _backgroundColour = "#FFFFFF";
    /// <summary>
    /// Starts at None, so new stock is single cut even though the inner size fields already hold 70
    /// × 70 mm.
    /// </summary>
    private MediaShape _innerShape = MediaShape.None;
    private double _innerWidthMm = 70, _innerHeightMm = 70;
    private double _innerCornerRadiusMm;
    private double? _innerXMm, _innerYMm;
    private List<double> _horizontalPerforationsMm = [];
    private List<CutoutMm> _cutoutsMm = [];
    private List<double> _verticalPerforationsMm = [];
    /// <summary>
    /// Both counts start at 1, which matches the floor their setters enforce.
    /// </summary>
    private int _upsAcrossCount = 1, _upsDownCount = 1;
    private List<FoldLineMm> _foldLinesMm = [];
    private List<CutoutMm> _multiCutsMm = [];
    private List<CutoutMm> _openCutsMm = [];
}

/// <summary>A fold line at a given height, with its spans, in mm.</summary>
public class FoldLineMm
{
    public double YMm { get; set; }

    public List<double> SpansMm { get; set; } = [];

    /// <summary>
    /// Copies the span values into a new list, so changing the copy's spans leaves the original's
    /// alone.
    /// </summary>
    public FoldLineMm Clone() => new()
    {
        YMm = YMm,
        SpansMm = [..SpansMm],
    };
}

/// <summary>A rectangular or path-shaped cut, positioned and sized in mm.</summary>
public class CutoutMm
{
    public double XMm { get; set; }
    public double YMm { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public double CornerRadiusMm { get; set; }
    public string? PathData { get; set; }

    /// <summary>
    /// Every field is a value or a string, so a member-wise copy is enough to make the cut
    /// independent.
    /// </summary>
    public CutoutMm Clone() => new()
    {
        XMm = XMm, YMm = YMm, WidthMm = WidthMm, HeightMm = HeightMm,
        CornerRadiusMm = CornerRadiusMm, PathData = PathData,
    };
}
