/*
 * Importing a die drawing from PDFs the test writes in millimetres (a cm scale to points): a rounded
 * rectangle, a 3-up web and a double cut become media definitions, and loose strokes are stitched
 * into an outline that is kept as a path where it is not a rounded rectangle.
 */
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

public class DieDrawingImporterTests
{
    private static DieDrawingImporter.DieReport Analyse(double pageWMm, double pageHMm, string drawingMm)
    {
        var path = TestPdf.Write(FormattableString.Invariant($"/MediaBox[0 0 {pageWMm * 72 / 25.4} {pageHMm * 72 / 25.4}]"), true,
            "2.834645669291339 0 0 2.834645669291339 0 0 cm\n" + drawingMm);
        try { return DieDrawingImporter.Analyse(PdfVectorReader.Read(path, null, null, out _)!)!; }
        finally { File.Delete(path); }
    }

    [Fact]
    public void RoundedRectangle_BecomesMediaOfItsSizeAndCornerRadius()
    {
        var report = Analyse(100, 60, TestPdf.RoundedRect(10, 10, 60, 40, 3));

        Assert.Equal((1, 1, false), (report.UpsAcross, report.UpsDown, report.HasInner));
        Assert.Equal(3, report.OuterRadiusMm, 1);
        var media = DieDrawingImporter.Propose(report, 0, "Jar", out var scale);

        Assert.Equal(1, scale);
        Assert.Equal(("Jar", 60.0, 40.0, 3.0), (media.Description, media.WidthMm, media.HeightMm, media.CornerRadiusMm));
        Assert.NotEqual(MediaShape.Custom, media.Shape);
        Assert.Null(media.OuterPathData);
        Assert.Equal(MediaShape.None, media.InnerShape);
    }

    [Fact]
    public void ThreeUpWeb_GivesTheCountPitchMarginAndWebWidth()
    {
        var report = Analyse(140, 40, "5 5 40 30 re 50 5 40 30 re 95 5 40 30 re S\n");

        Assert.Equal((3, 1), (report.UpsAcross, report.UpsDown));
        Assert.Equal(5, report.Outer.Box.X, 6);
        var media = DieDrawingImporter.Propose(report, 0, "Web", out _);

        Assert.Equal((40.0, 30.0, 3, 45.0), (media.WidthMm, media.HeightMm, media.UpsAcrossCount, media.UpsPitchXMm));
        // One pitch per up, with the 5 mm gap split either side: (45 - 40) / 2 and 2 × 45 + 40 + 5.
        Assert.Equal((2.5, 135.0), (media.UpsLeftMarginMm, media.WebWidthMm));
    }

    [Fact]
    public void DoubleCut_ScalesToTheInnerAnchorWidth()
    {
        var report = Analyse(80, 60, "10 10 60 40 re S\n" + TestPdf.RoundedRect(15, 15, 50, 30, 4));

        Assert.True(report.HasInner);
        Assert.Null(report.StrokeOutlineMm);
        var media = DieDrawingImporter.Propose(report, 100, "Double cut", out var scale);

        Assert.Equal(2, scale, 6);
        Assert.Equal((120.0, 80.0, 0.0), (media.WidthMm, media.HeightMm, media.CornerRadiusMm));
        Assert.Equal((MediaShape.Rectangle, 100.0, 60.0, 8.0),
            (media.InnerShape, media.InnerWidthMm, media.InnerHeightMm, media.InnerCornerRadiusMm));
    }

    [Fact]
    public void LooseStrokes_AreStitchedIntoACustomOutline_AndALoneSlitStaysAnOpenCut()
    {
        // A square with a notch in its top edge, drawn as five separate strokes, and a slit inside.
        var report = Analyse(60, 60, "10 10 m 50 10 l S 50 10 m 50 50 l S 30 40 m 50 50 l S 10 50 m 30 40 l S " +
                                     "10 10 m 10 50 l S 25 25 m 35 25 l S\n");

        Assert.Equal((40.0, 40.0, 5), (Math.Round(report.Outer.Box.Width, 6), Math.Round(report.Outer.Box.Height, 6), report.Outer.LineSegments));
        var media = DieDrawingImporter.Propose(report, 0, "Notched", out _);

        Assert.Equal((MediaShape.Custom, 0.0), (media.Shape, media.CornerRadiusMm));
        Assert.StartsWith("M ", media.OuterPathData);
        Assert.EndsWith(" Z", media.OuterPathData);
        Assert.Contains("20,10", media.OuterPathData);
        Assert.Equal(6, media.OuterPathData!.Split(" L ").Length);
        var slit = Assert.Single(media.OpenCutsMm);
        Assert.Equal((15.0, 25.0, 10.0, 0.0, "M 0,0 L 10,0"), (slit.XMm, slit.YMm, slit.WidthMm, slit.HeightMm, slit.PathData));
    }
}
