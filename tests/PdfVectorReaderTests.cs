/*
 * Reading vector outlines from a PDF the test writes: the page size and a rounded rectangle moved by
 * cm and flipped to Y-down millimetres from the page's corner, plain content streams each read once,
 * and the page size guessed or refused when the file has no /MediaBox.
 */
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

public class PdfVectorReaderTests
{
    private const double Mm = 25.4 / 72;

    private static PdfVectorReader.PageGeometry? Read(string mediaBox, bool deflate, string[] contents,
        out string? diagnostic, double? wPt = null, double? hPt = null)
    {
        var path = TestPdf.Write(mediaBox, deflate, contents);
        try { return PdfVectorReader.Read(path, wPt, hPt, out diagnostic); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Read_ReturnsThePageAndATransformedRoundedRectangleInMillimetres()
    {
        var geo = Read("/MediaBox[0 0 144 72]", true,
            ["q 1 0 0 1 36 18 cm\n" + TestPdf.RoundedRect(0, 0, 72, 36, 9) + "Q\n"], out var diagnostic);

        Assert.Null(diagnostic);
        Assert.Equal((50.8, 25.4), (geo!.PageWMm, geo.PageHMm));
        var path = Assert.Single(geo.Paths);
        Assert.Equal((true, 4, 4, 70), (path.Closed, path.CurveSegments, path.LineSegments, path.Points.Count));
        // Starts at (45, 18) pt, which is 54 pt from the top of a 72 pt page.
        Assert.Equal(45 * Mm, path.Points[0].X, 9);
        Assert.Equal(54 * Mm, path.Points[0].Y, 9);
        Assert.Equal(36 * Mm, path.Points.Min(p => p.X), 9);
        Assert.Equal(108 * Mm, path.Points.Max(p => p.X), 9);
        Assert.Equal(18 * Mm, path.Points.Min(p => p.Y), 9);
        Assert.Equal(54 * Mm, path.Points.Max(p => p.Y), 9);

        // The same page and drawing moved 100 pt right and 50 pt up read the same.
        var moved = Read("/MediaBox[100 50 244 122]", true,
            ["q 1 0 0 1 136 68 cm\n" + TestPdf.RoundedRect(0, 0, 72, 36, 9) + "Q\n"], out _);
        Assert.Equal(path.Points.Select(p => (Math.Round(p.X, 6), Math.Round(p.Y, 6))),
            Assert.Single(moved!.Paths).Points.Select(p => (Math.Round(p.X, 6), Math.Round(p.Y, 6))));
    }

    [Fact]
    public void Read_TakesEachUncompressedContentStreamOnce()
    {
        var geo = Read("/MediaBox[0 0 200 100]", false, ["10 10 m 100 10 l S\n", "10 50 m 100 50 l S\n"], out _);

        Assert.Equal([Math.Round(90 * Mm, 9), Math.Round(50 * Mm, 9)], geo!.Paths.Select(p => Math.Round(p.Points[0].Y, 9)));
    }

    [Fact]
    public void Read_WithoutMediaBox_FitsTheExpectedPageOrThreeQuartersOfIt_ElseReportsWhy()
    {
        string[] drawing = ["10 10 290 140 re S\n"];
        // The drawing fits inside 75 % of a 400 × 200 pt page more snugly than the full size.
        var guessed = Read("", true, drawing, out _, 400, 200);
        Assert.Equal(300 * Mm, guessed!.PageWMm, 9);
        Assert.Equal(150 * Mm, guessed.PageHMm, 9);

        Assert.Null(Read("", true, drawing, out var noSize));
        Assert.Contains("/MediaBox", noSize);

        var imageOnly = Read("/MediaBox[0 0 200 100]", true, ["q 200 0 0 100 0 0 cm /Im1 Do Q\n"], out var noPaths);
        Assert.Empty(imageOnly!.Paths);
        Assert.Contains("no vector path operators", noPaths);

        Assert.Null(PdfVectorReader.Read("/no/such/file.pdf", null, null, out var unreadable));
        Assert.StartsWith("the file could not be parsed", unreadable);
    }
}
