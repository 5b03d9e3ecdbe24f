/*
 * Picking a symbol: the palette lists the GHS pictograms first, marked as placeholder art, then
 * the handling marks, each with its default size.
 */
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

public class SymbolLibraryTests
{
    [Fact]
    public void All_ListsTheGhsPictogramsFirstThenTheHandlingMarks()
    {
        var all = SymbolLibrary.All();
        int ghs = GhsPictograms.All.Count;

        Assert.Equal(GhsPictograms.All.Select(p => p.Code), all.Take(ghs).Select(s => s.Code));
        Assert.All(all.Take(ghs), s =>
        {
            Assert.Equal(SymbolLibrary.GhsCategory, s.Category);
            Assert.Contains("PLACEHOLDER ARTWORK", s.Summary);
            Assert.Equal(15, SymbolLibrary.DefaultSizeMm(s));
        });
        Assert.All(all.Skip(ghs), s =>
        {
            Assert.Equal(SymbolLibrary.HandlingCategory, s.Category);
            Assert.Equal(20, SymbolLibrary.DefaultSizeMm(s));
        });
    }
}
