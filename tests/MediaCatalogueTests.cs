/*
 * The media catalogue: sizes saved through the designer, with their cost, join the shipped list
 * unless they repeat a shipped size within 0.05 mm, and saving an empty local list removes the local file.
 */
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

[Collection("AppData")]
public class MediaCatalogueTests
{
    [Fact]
    public void Append_ThenLoad_AddsLocalSizesAndHidesOnesAlreadyShipped()
    {
        using var kept = new KeptFiles(MediaCatalogue.LocalPath);
        var shipped = MediaCatalogue.LoadShipped();

        // The designer saves a copy of the label's media, its cost included.
        Assert.Null(MediaCatalogue.Append(new MediaDefinition { Description = "Jar lid", WidthMm = 63, HeightMm = 38, Shape = MediaShape.Round, CostPerLabelRand = 0.35 }.Clone()));
        Assert.Null(MediaCatalogue.Append(new MediaDefinition { Description = "Same as shipped", WidthMm = 100.04, HeightMm = 149.96 }));
        Assert.Null(MediaCatalogue.Append(new MediaDefinition { Description = "Just off", WidthMm = 100.1, HeightMm = 150 }));

        Assert.Equal(3, MediaCatalogue.LoadLocal().Count);
        var all = MediaCatalogue.Load();
        Assert.Equal(shipped.Count + 2, all.Count);
        Assert.Equal(["Jar lid", "Just off"], all.Skip(shipped.Count).Select(m => m.Description));
        Assert.Equal((MediaShape.Round, 0.35), (all[shipped.Count].Shape, all[shipped.Count].CostPerLabelRand));
    }

    [Fact]
    public void SaveLocal_WithAnEmptyList_DeletesTheLocalFile()
    {
        using var kept = new KeptFiles(MediaCatalogue.LocalPath);
        Assert.Null(MediaCatalogue.SaveLocal([new MediaDefinition { Description = "Tag", WidthMm = 30, HeightMm = 20 }]));
        Assert.True(File.Exists(MediaCatalogue.LocalPath));

        Assert.Null(MediaCatalogue.SaveLocal([]));

        Assert.False(File.Exists(MediaCatalogue.LocalPath));
        Assert.Empty(MediaCatalogue.LoadLocal());
    }
}
