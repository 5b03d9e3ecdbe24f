/*
 * The starter templates the welcome window's cards open: each file beside the program loads with
 * TemplateSerializer and carries the name and notes the template chooser lists.
 */
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

public class StarterTemplateTests
{
    /// <summary>The files WelcomeWindow's cards name.</summary>
    static readonly string[] CardFiles =
    [
        "Despatch_100x100.bratedex", "EdgeToEdge_Round_59-50.bratedex", "Visitor_Badge_100x75.bratedex",
        "Jar_Round_50.bratedex", "Shelf_Tag_75x32.bratedex", "Food_Product_100x75.bratedex",
        "Wristband_30x251.bratedex", "Chemical_GHS_100x150.bratedex", "Asset_Tag_50x21.bratedex",
    ];

    [Fact]
    public void EveryCardsStarterFile_LoadsWithItsNameAndNotes()
    {
        foreach (var file in CardFiles)
        {
            var t = TemplateSerializer.Load(Path.Combine(AppContext.BaseDirectory, "Templates", file));

            Assert.False(string.IsNullOrWhiteSpace(t.Name), file);
            Assert.False(string.IsNullOrWhiteSpace(t.Notes), file);
            Assert.NotEmpty(t.Elements);
        }
    }
}
