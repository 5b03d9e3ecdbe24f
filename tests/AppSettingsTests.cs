/*
 * Preferences that the helpers change and save at once: the recent-files list and the user's
 * named colours, each checked in memory and in the saved settings file.
 */
using System.Text.Json;
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

/// <summary>
/// Shares the "AppData" collection with the other classes that read and write the same settings,
/// recovery and licence files, so xUnit runs them one after another instead of in parallel.
/// </summary>
[Collection("AppData")]
public class AppSettingsTests
{
    private static readonly string SettingsPath = Path.Combine(KeptFiles.Folder, "settings.json");

    /// <summary>
    /// Reads the file back from disk, so an assertion on it checks what the helper wrote, not only
    /// the in-memory AppSettings.Current.
    /// </summary>
    private static AppSettings.Model Saved() =>
        JsonSerializer.Deserialize<AppSettings.Model>(File.ReadAllText(SettingsPath))!;

    [Fact]
    public void TouchRecent_MovesAPathToTheFront_IgnoringCase_AndKeepsSix()
    {
        using var kept = new KeptFiles(SettingsPath);
        // Touching r1 to r7 in order puts r7 first, and the seventh path pushes r1 off the end, so
        // six remain.
        for (var i = 1; i <= 7; i++) AppSettings.TouchRecent($"/labels/r{i}.bratedex");

        // The name matches r3 when case is ignored, so r3 moves to the front under the new
        // spelling instead of being added twice, and r2 keeps the last place.
        AppSettings.TouchRecent("/LABELS/R3.bratedex");

        string[] expected = ["/LABELS/R3.bratedex", "/labels/r7.bratedex", "/labels/r6.bratedex",
                             "/labels/r5.bratedex", "/labels/r4.bratedex", "/labels/r2.bratedex"];
        Assert.Equal(expected, AppSettings.Current.RecentFiles);
        Assert.Equal(expected, Saved().RecentFiles);
    }

    [Fact]
    public void SaveMyColour_UpsertsByNameSorted_RemoveMyColourDrops_BothRaiseTheEvent()
    {
        using var kept = new KeptFiles(SettingsPath);
        // Empties the list so that earlier colours cannot shift the sorted order; the direct Clear
        // is not counted in raised.
        AppSettings.Current.MyColours.Clear();
        var raised = 0;
        EventHandler count = (_, _) => raised++;
        AppSettings.MyColoursChanged += count;
        try
        {
            AppSettings.SaveMyColour("Coral", "#FF7F50");
            AppSettings.SaveMyColour("Amber", "#FFBF00");
            AppSettings.SaveMyColour("blue", "#0000FF");
            // CORAL matches Coral when case is ignored, so it replaces both the name and the hex.
            // The list is then sorted without regard to case: Amber, blue, CORAL.
            AppSettings.SaveMyColour("CORAL", "#F88379");
            Assert.Equal([("Amber", "#FFBF00"), ("blue", "#0000FF"), ("CORAL", "#F88379")],
                AppSettings.Current.MyColours.Select(c => (c.Name, c.Hex)));

            // Removal also matches names without regard to case, so BLUE drops blue.
            AppSettings.RemoveMyColour("BLUE");

            Assert.Equal(["Amber", "CORAL"], Saved().MyColours.Select(c => c.Name));
            // Five events: four saves, including the one that replaced a colour, and one removal.
            Assert.Equal(5, raised);
        }
        finally { AppSettings.MyColoursChanged -= count; }
    }
}
