/*
 * Crash recovery: a snapshot written by AutoSave comes back with its original path until cleared,
 * and a snapshot that cannot be read is deleted instead of being offered again.
 */
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

[Collection("AppData")]
public class AutoSaveTests
{
    /// <summary>
    /// The snapshot is two files: the template itself and a JSON record with the original path and
    /// the save time.
    /// </summary>
    private static readonly string Dir = Path.Combine(KeptFiles.Folder, "recovery");
    private static readonly string TemplateFile = Path.Combine(Dir, "recovery.bratedex");
    private static readonly string MetaFile = Path.Combine(Dir, "recovery.json");

    [Fact]
    public void Write_ThenTryRead_ReturnsTheTemplateAndOriginalPath_UntilCleared()
    {
        using var kept = new KeptFiles(TemplateFile, MetaFile);
        var template = new LabelTemplate { Name = "Shelf", Media = new MediaDefinition { WidthMm = 80, HeightMm = 50 } };
        template.Elements.Add(new TextElement { Name = "title" });

        AutoSave.Write(template, "/labels/shelf.bratedex");
        var read = AutoSave.TryRead();

        Assert.NotNull(read);
        var (tpl, meta) = read.Value;
        Assert.Equal(("Shelf", 80.0, "title"), (tpl.Name, tpl.Media.WidthMm, tpl.Elements.Single().Name));
        Assert.Equal("/labels/shelf.bratedex", meta.OriginalPath);
        // The save time is stamped in UTC when Write runs, so it falls within the last minute.
        Assert.InRange(meta.SavedUtc, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);

        AutoSave.Clear();
        // Once the snapshot is cleared, nothing is offered again.
        Assert.Null(AutoSave.TryRead());
    }

    [Fact]
    public void TryRead_DeletesACorruptSnapshot()
    {
        using var kept = new KeptFiles(TemplateFile, MetaFile);
        AutoSave.Write(new LabelTemplate(), null);
        // A valid write leaves the record file in place. Only the template is broken, so the
        // record alone is not enough for TryRead, and both files go.
        File.WriteAllText(TemplateFile, "{ not json");

        Assert.Null(AutoSave.TryRead());
        Assert.False(File.Exists(TemplateFile));
        Assert.False(File.Exists(MetaFile));
    }
}
