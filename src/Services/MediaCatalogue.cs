/*
 * Builds the media-size list shown to the user by joining a bundled JSON list, or hard-coded seeds
 * when that file is missing, empty or unreadable, with user-saved extras from a machine-wide JSON
 * file. Load merges the two and skips saved entries whose four dimensions match a bundled one
 * within 0.05 mm. Append and SaveLocal only ever write the local file, so bundled entries are
 * never rewritten. Reads swallow exceptions and fall back to seeds or an empty list, except the
 * read in Append, which reports a file it cannot read. Writes report failure as a returned message
 * instead of throwing.
 */
using System.IO;
using System.Text.Json;
using Bratedex.LabelStudio.Models;

namespace Bratedex.LabelStudio.Services;

/// <summary>Bundled (+ locally saved) media-size shortlist, loaded from <c>MediaCatalogue.json</c>.</summary>
public static class MediaCatalogue
{
    /// <summary>Entries saved through the designer (machine-wide ProgramData).</summary>
    public static string LocalPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuateTo", "MediaCatalogue.local.json");

    /// <summary>
    /// Shared by every read and write so that enum values such as MediaShape round-trip as names
    /// and property casing in hand-edited files does not matter; SaveLocal copies it to add
    /// indentation without changing this instance.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// Always returns a newly built list, from deserialisation or from Seeds, so Load can append to
    /// it without affecting later callers.
    /// </summary>
    public static List<MediaDefinition> LoadShipped()
    {
        try
        {
            var bundled = Path.Combine(AppContext.BaseDirectory, "MediaCatalogue.json");
            if (File.Exists(bundled))
            {
                var fromFile = JsonSerializer.Deserialize<List<MediaDefinition>>(File.ReadAllText(bundled), Options);
                // A file holding "[]" or "null" fails this pattern and falls back to the seeds,
                // the same as a missing file.
                if (fromFile is { Count: > 0 }) return fromFile;
            }
        }
        catch { /* fall through to seeds */ }

        // Built-in defaults when the JSON file is missing, empty or unreadable.
        return Seeds();
    }

    /// <summary>
    /// Local entries are appended after the shipped ones in file order. An entry is dropped only
    /// when it matches a shipped size, not when it duplicates another local entry. A corrupt local
    /// file leaves just the shipped list.
    /// </summary>
    public static List<MediaDefinition> Load()
    {
        var shipped = LoadShipped();
        try
        {
            if (File.Exists(LocalPath))
            {
                var local = JsonSerializer.Deserialize<List<MediaDefinition>>(File.ReadAllText(LocalPath), Options);
                // The filter runs to the end before any entry is added, so local entries are
                // compared with the shipped ones only, never with each other.
                if (local != null)
                    shipped.AddRange(local.Where(m => !IsAlreadyShipped(shipped, m)).ToList());
            }
        }
        catch { /* ignore corrupt local catalogue */ }
        return shipped;
    }

    /// <summary>
    /// Read-modify-write of the local file only, with no duplicate check. Load hides a shipped
    /// duplicate later. Returns null on success, otherwise the error text of the read or of
    /// SaveLocal.
    /// </summary>
    public static string? Append(MediaDefinition entry)
    {
        // Read as LoadLocal reads it, except that a file that cannot be read now (locked, no
        // access) is reported and left as it is, instead of being written over with the new entry.
        List<MediaDefinition> local;
        try { local = File.Exists(LocalPath) ? JsonSerializer.Deserialize<List<MediaDefinition>>(File.ReadAllText(LocalPath), Options) ?? [] : []; }
        catch (JsonException) { local = []; }
        catch (Exception ex) { return ex.Message; }
        local.Add(entry);
        return SaveLocal(local);
    }

    /// <summary>
    /// Returns only the user-saved entries, unfiltered, so that SaveLocal writes back the local list
    /// and never copies shipped entries into the local file.
    /// </summary>
    public static List<MediaDefinition> LoadLocal()
    {
        try
        {
            if (File.Exists(LocalPath))
                return JsonSerializer.Deserialize<List<MediaDefinition>>(File.ReadAllText(LocalPath), Options) ?? [];
        }
        catch { /* corrupt → empty */ }
        return [];
    }

    /// <summary>
    /// True when a user-saved entry geometry-matches a shipped one, so we don't show
    /// the exact same size twice.
    /// </summary>
    private static bool IsAlreadyShipped(List<MediaDefinition> shipped, MediaDefinition m) =>
        shipped.Any(b =>
            Math.Abs(b.WidthMm  - m.WidthMm)  <= 0.05 &&
            Math.Abs(b.HeightMm - m.HeightMm) <= 0.05 &&
            Math.Abs(b.InnerWidthMm  - m.InnerWidthMm)  <= 0.05 &&
            Math.Abs(b.InnerHeightMm - m.InnerHeightMm) <= 0.05);

    /// <summary>
    /// Replaces the whole local file with the given list and returns null on success or the
    /// exception message on failure.
    /// </summary>
    public static string? SaveLocal(List<MediaDefinition> local)
    {
        try
        {
            if (local.Count == 0)                       // nothing user-made left → drop the extra file
            {
                if (File.Exists(LocalPath)) File.Delete(LocalPath);
                return null;
            }
            // Creates the QuateTo folder under CommonApplicationData on the first save; the
            // null-forgiving operator holds because LocalPath always has a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(LocalPath)!);
            var opts = new JsonSerializerOptions(Options) { WriteIndented = true };
            File.WriteAllText(LocalPath, JsonSerializer.Serialize(local, opts));
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Each call builds new instances, so a caller that edits the returned entries never changes
    /// later results. The round entries set the corner radius to half the width, for example 50 mm
    /// gives 25.
    /// </summary>
    private static List<MediaDefinition> Seeds() =>
    [
        new MediaDefinition { Description = "Shipping label",            WidthMm = 100, HeightMm = 150 },
        new MediaDefinition { Description = "Shipping label (4 × 6 in)", WidthMm = 102, HeightMm = 152 },
        new MediaDefinition { Description = "Square",                    WidthMm = 100, HeightMm = 100 },
        new MediaDefinition { Description = "A6 label",                  WidthMm = 105, HeightMm = 148 },
        new MediaDefinition { Description = "Wide address",              WidthMm = 100, HeightMm =  50 },
        new MediaDefinition { Description = "Product label",             WidthMm =  80, HeightMm =  50 },
        new MediaDefinition { Description = "Product label",             WidthMm =  76, HeightMm =  51 },
        new MediaDefinition { Description = "Product label",             WidthMm = 100, HeightMm =  75 },
        new MediaDefinition { Description = "Small product",             WidthMm =  60, HeightMm =  40 },
        new MediaDefinition { Description = "Barcode label",             WidthMm =  50, HeightMm =  30 },
        new MediaDefinition { Description = "Small barcode",             WidthMm =  40, HeightMm =  30 },
        new MediaDefinition { Description = "Double-cut edge-to-edge, 70 mm round inner",
                              WidthMm = 75, HeightMm = 75,
                              InnerShape = MediaShape.Round,
                              InnerWidthMm = 70, InnerHeightMm = 70,
                              InnerCornerRadiusMm = 35 },
        new MediaDefinition { Description = "Round 50 mm",               WidthMm =  50, HeightMm =  50, Shape = MediaShape.Round, CornerRadiusMm = 25 },
        new MediaDefinition { Description = "Round 76 mm",               WidthMm =  76, HeightMm =  76, Shape = MediaShape.Round, CornerRadiusMm = 38 },
        new MediaDefinition { Description = "GHS drum label (A5)",       WidthMm = 210, HeightMm = 148 },
        new MediaDefinition { Description = "A4 sheet 210 × 297",        WidthMm = 210, HeightMm = 297, CornerRadiusMm = 0 }
    ];
}
