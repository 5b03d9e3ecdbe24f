/*
 * Printing on sheets: a grid with margins and gaps between the labels gives the labels per page,
 * each label's place on the page filled row by row, the reason a grid does not fit the page, and a
 * copy that keeps every setting.
 */
using Bratedex.LabelStudio.Models;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

public class SheetLayoutTests
{
    /// <summary>3 × 8 labels of 60 × 30 mm with 5 mm gaps, 10 mm in from the left and 13 mm down.</summary>
    static SheetLayout Grid() => new() { Columns = 3, Rows = 8, MarginLeftMm = 10, MarginTopMm = 13, PitchXMm = 65, PitchYMm = 35 };

    [Fact]
    public void PositionMm_FillsTheGridRowByRowFromTheMargins()
    {
        var sheet = Grid();

        Assert.Equal(24, sheet.PerPage);
        Assert.Equal((75.0, 48.0), sheet.PositionMm(4, 60, 30));
        Assert.Equal((140.0, 258.0), sheet.PositionMm(23, 60, 30));
    }

    [Fact]
    public void FitProblem_SaysHowFarTheGridRunsOffThePage()
    {
        var sheet = Grid();
        sheet.Rows = 9;

        Assert.Equal("The grid is 26 mm too tall for the page.", sheet.FitProblem(60, 30));
    }

    [Fact]
    public void Clone_KeepsEverySetting()
    {
        var sheet = Grid();
        sheet.Enabled = sheet.AutoFromMedia = sheet.ShowOutlines = true;

        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(sheet), System.Text.Json.JsonSerializer.Serialize(sheet.Clone()));
    }
}
