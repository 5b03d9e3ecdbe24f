/*
 * Describes a page of labels as a grid. Its setters clamp each size and count into a fixed range:
 * pages stay between 20 and 2000 mm, and grids stay within 50 columns and 100 rows. Callers pass
 * the label size to EffectivePitchX, EffectivePitchY, PositionMm and FitProblem, which all use the
 * label size in place of a pitch of zero.
 */
namespace Bratedex.LabelStudio.Models;

/// <summary>A grid of labels on a page: page size, columns, rows, margins and pitch, in mm.</summary>
public class SheetLayout : ObservableObject
{
    public bool Enabled
    {
        get => _enabled;
        set => Set(ref _enabled, value);
    }

    public bool AutoFromMedia
    {
        get => _autoFromMedia;
        set => Set(ref _autoFromMedia, value);
    }

    public double PageWidthMm
    {
        get => _pageWidthMm;
        set => Set(ref _pageWidthMm, Math.Clamp(value, 20, 2000));
    }

    public double PageHeightMm
    {
        get => _pageHeightMm;
        set => Set(ref _pageHeightMm, Math.Clamp(value, 20, 2000));
    }

    public int Columns
    {
        get => _columns;
        // At least 1, so the modulo and the division in PositionMm never divide by zero.
        set => Set(ref _columns, Math.Clamp(value, 1, 50));
    }

    public int Rows
    {
        get => _rows;
        set => Set(ref _rows, Math.Clamp(value, 1, 100));
    }

    public double MarginLeftMm
    {
        get => _marginLeftMm;
        set => Set(ref _marginLeftMm, Math.Clamp(value, 0, 200));
    }

    public double MarginTopMm
    {
        get => _marginTopMm;
        set => Set(ref _marginTopMm, Math.Clamp(value, 0, 200));
    }

    /// <summary>Across pitch, in mm; 0 = the label width.</summary>
    public double PitchXMm
    {
        get => _pitchXMm;
        set => Set(ref _pitchXMm, Math.Clamp(value, 0, 2000));
    }

    /// <summary>Down pitch, in mm; 0 = the label height.</summary>
    public double PitchYMm
    {
        get => _pitchYMm;
        set => Set(ref _pitchYMm, Math.Clamp(value, 0, 2000));
    }

    public bool ShowOutlines
    {
        get => _showOutlines;
        set => Set(ref _showOutlines, value);
    }

    /// <summary>Labels per page.</summary>
    public int PerPage => Math.Max(1, Columns * Rows);

    public double EffectivePitchX(double labelWidthMm) => PitchXMm > 0 ? PitchXMm : labelWidthMm;

    public double EffectivePitchY(double labelHeightMm) => PitchYMm > 0 ? PitchYMm : labelHeightMm;

    /// <summary>Top-left corner, in mm, of the label at <paramref name="index"/> on the page.</summary>
    public (double, double) PositionMm(int index, double labelWidthMm, double labelHeightMm)
    {
        // Labels fill row by row. With 2 columns, index 5 is column 1, row 2; with 7 and 15 mm
        // margins, zero pitch and a 100 × 30 mm label, that places it at (107, 75) mm. Indexes are
        // not wrapped at PerPage, so index 20 on a 2 × 10 grid lands on an eleventh row.
        int column = index % Columns;
        int row = index / Columns;
        return (MarginLeftMm + column * EffectivePitchX(labelWidthMm), MarginTopMm + row * EffectivePitchY(labelHeightMm));
    }

    /// <summary>Why the grid does not fit on the page, or null when it does.</summary>
    public string? FitProblem(double labelWidthMm, double labelHeightMm)
    {
        // The grid's extent is the margin, plus every pitch step except the last, plus one full
        // label. Two 100 mm columns at zero pitch from a 7 mm margin need 207 mm, which fits the
        // default 210 mm page.
        double width = MarginLeftMm + (Columns - 1) * EffectivePitchX(labelWidthMm) + labelWidthMm;
        double height = MarginTopMm + (Rows - 1) * EffectivePitchY(labelHeightMm) + labelHeightMm;
        // The 0.01 mm allowance stops floating-point noise from turning an exact fit into a
        // failure. Width is checked first, so when both directions overflow only the width problem
        // is reported.
        if (width > PageWidthMm + 0.01)
            return $"The grid is {width - PageWidthMm:0.#} mm too wide for the page.";
        if (height > PageHeightMm + 0.01)
            return $"The grid is {height - PageHeightMm:0.#} mm too tall for the page.";
        return null;
    }

    /// <summary>
    /// Each value goes back through the setters, so the copy keeps the same clamped ranges.
    /// </summary>
    public SheetLayout Clone() => new()
    {
        Enabled = Enabled, AutoFromMedia = AutoFromMedia,
        PageWidthMm = PageWidthMm, PageHeightMm = PageHeightMm,
        Columns = Columns, Rows = Rows,
        MarginLeftMm = MarginLeftMm, MarginTopMm = MarginTopMm,
        PitchXMm = PitchXMm, PitchYMm = PitchYMm,
        ShowOutlines = ShowOutlines,
    };

    /// <summary>
    /// A new layout is a disabled 210 × 297 mm page of 2 × 10 labels, with 7 mm left and 15 mm top
    /// margins and its pitch taken from the label size.
    /// </summary>
    private bool _enabled;
    private bool _autoFromMedia;
    private double _pageWidthMm = 210, _pageHeightMm = 297;
    private int _columns = 2, _rows = 10;
    private double _marginLeftMm = 7, _marginTopMm = 15;
    private double _pitchXMm, _pitchYMm;
    private bool _showOutlines;
}
