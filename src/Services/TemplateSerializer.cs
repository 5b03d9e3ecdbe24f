/*
 * Converts templates to and from indented JSON text, writing enums as names, and reads and writes
 * that text as files. The same JSON string is what the undo history stores as a full snapshot of a
 * template.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bratedex.LabelStudio.Models;

namespace Bratedex.LabelStudio.Services;

/// <summary>
/// Saves and loads label templates as the <c>.bratedex</c> project format.
/// A <c>.bratedex</c> file is plain JSON (schema-versioned): small, diffable, and
/// carrying no executable content.
/// </summary>
public static class TemplateSerializer
{
    public const string FileExtension = ".bratedex";
    public const string FileFilter = "BRATEDEX Label Template (*.bratedex)|*.bratedex|All files (*.*)|*.*";

    // Enums serialize by name so the files are readable and robust to enum reordering.
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static void Save(LabelTemplate template, string path)
    {
        // File.WriteAllText replaces any existing file at the path.
        File.WriteAllText(path, ToJson(template));
    }

    /// <summary>Loads a template. Throws <see cref="InvalidDataException"/> for a file holding only JSON null and
    /// for files whose schema version is newer than this build supports.</summary>
    public static LabelTemplate Load(string path)
    {
        var json = File.ReadAllText(path);
        return FromJson(json);
    }

    public static string ToJson(LabelTemplate template) => JsonSerializer.Serialize(template, Options);

    public static LabelTemplate FromJson(string json)
    {
        // A JSON null literal deserializes to null and is reported as InvalidDataException;
        // malformed JSON surfaces as the serializer's own exception.
        var template = JsonSerializer.Deserialize<LabelTemplate>(json, Options)
                       ?? throw new InvalidDataException("The file does not contain a valid BRATEDEX label template.");
        // Versions up to 1 load unchanged with no migration step; any higher version is refused.
        if (template.SchemaVersion > 1)
            throw new InvalidDataException($"This template uses schema version {template.SchemaVersion}, " +
                                           $"which is newer than this build of QuateTo supports. Please update the application.");
        return template;
    }
}
