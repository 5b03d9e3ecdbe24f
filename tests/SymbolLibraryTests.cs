/*
 * Picking a symbol: the palette lists the nine GHS pictograms first, marked as placeholder art,
 * then the twelve handling marks, each with its default size, and every pack URI names a file
 * that ships under src/Assets.
 */
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

public class SymbolLibraryTests
{
    [Fact]
    public void All_ListsTheGhsPictogramsFirstThenTheHandlingMarks()
    {
        var all = SymbolLibrary.All();

        Assert.Equal(21, all.Count);
        var ghs = all.Take(9).ToList();
        Assert.Equal(Enumerable.Range(1, 9).Select(i => $"GHS{i:00}"), ghs.Select(s => s.Code));
        Assert.All(ghs, s =>
        {
            Assert.Equal(SymbolLibrary.GhsCategory, s.Category);
            Assert.Contains("PLACEHOLDER ARTWORK", s.Summary);
            Assert.Equal($"pack://application:,,,/Assets/ghs/{s.Code}.png", s.Uri);
            Assert.Equal(15, SymbolLibrary.DefaultSizeMm(s));
        });
        Assert.Equal("Exploding bomb", ghs[0].Name);
        Assert.All(all.Skip(9), s =>
        {
            Assert.Equal(SymbolLibrary.HandlingCategory, s.Category);
            Assert.Equal("", s.Code);
            Assert.StartsWith("pack://application:,,,/Assets/symbols/", s.Uri);
            Assert.Equal(20, SymbolLibrary.DefaultSizeMm(s));
        });
        Assert.Equal("Fragile", all[9].Name);
    }

    [Fact]
    public void All_EveryPackUriNamesAShippedFile()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "src", "Assets"))) dir = dir.Parent!;
        var assets = Path.Combine(dir.FullName, "src");

        Assert.All(SymbolLibrary.All(), s =>
            Assert.True(File.Exists(Path.Combine(assets, s.Uri["pack://application:,,,/".Length..])), s.Uri));
    }
}
