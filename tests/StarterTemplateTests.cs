/*
 * The starter templates the welcome window's cards open: each file beside the program loads with
 * TemplateSerializer, carries the name and notes the template chooser lists, and is on media of
 * the size its card names.
 */
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

public class StarterTemplateTests
{
    /// <summary>WelcomeWindow's cards: the file each names and the media its tip gives (mm, outer shape).</summary>
    static readonly (string File, double WidthMm, double HeightMm, MediaShape Shape)[] Cards =
    [
        ("Despatch_100x100.bratedex", 100, 100, MediaShape.Rectangle),
        ("EdgeToEdge_Round_59-50.bratedex", 59, 59, MediaShape.Circle),
        ("Visitor_Badge_100x75.bratedex", 100, 75, MediaShape.Rectangle),
        ("Jar_Round_50.bratedex", 50, 50, MediaShape.Circle),
        ("Shelf_Tag_75x32.bratedex", 75, 32, MediaShape.Rectangle),
        ("Food_Product_100x75.bratedex", 100, 75, MediaShape.Rectangle),
        ("Wristband_30x251.bratedex", 30, 251, MediaShape.Rectangle),
        ("Chemical_GHS_100x150.bratedex", 100, 150, MediaShape.Rectangle),
        ("Asset_Tag_50x21.bratedex", 50, 21, MediaShape.Rectangle),
    ];

    [Fact]
    public void EveryCardsStarterFile_LoadsWithItsNameNotesAndMedia()
    {
        foreach (var card in Cards)
        {
            var t = TemplateSerializer.Load(Path.Combine(AppContext.BaseDirectory, "Templates", card.File));

            Assert.False(string.IsNullOrWhiteSpace(t.Name), card.File);
            Assert.False(string.IsNullOrWhiteSpace(t.Notes), card.File);
            Assert.Equal((card.WidthMm, card.HeightMm, card.Shape), (t.Media.WidthMm, t.Media.HeightMm, t.Media.Shape));
            Assert.NotEmpty(t.Elements);
            // "Edge-to-edge round 50 mm (double-cut 59)": the 50 mm label is the inner cut.
            if (card.File.StartsWith("EdgeToEdge"))
                Assert.Equal((MediaShape.Circle, 50.0, 50.0), (t.Media.InnerShape, t.Media.InnerWidthMm, t.Media.InnerHeightMm));
        }
    }
}
