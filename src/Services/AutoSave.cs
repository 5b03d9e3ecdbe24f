/*
 * Holds a single crash-recovery slot. Write stores the serialized template and a small JSON record
 * of the original path and UTC time as two files in a shared recovery folder. TryRead returns
 * both, and Clear deletes them. Each Write replaces the previous snapshot, and all three methods
 * swallow I/O errors.
 */
using System;
using System.IO;
using System.Text.Json;
using Bratedex.LabelStudio.Models;

namespace Bratedex.LabelStudio.Services
{
    /// <summary>Crash‑recovery snapshot of the template being edited, stored with the
    /// original file path and the time it was written.</summary>
    public static class AutoSave
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuateTo", "recovery");
        private static readonly string TemplatePath = Path.Combine(Dir, "recovery.bratedex");
        private static readonly string MetaPath = Path.Combine(Dir, "recovery.json");

        public sealed class Meta
        {
            public string? OriginalPath { get; set; }
            public DateTime SavedUtc { get; set; }
        }

        /// <summary>
        /// The template is written before its metadata, so a failure between the two leaves a new
        /// template beside the older record. originalPath may be null.
        /// </summary>
        public static void Write(LabelTemplate template, string? originalPath)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(TemplatePath, TemplateSerializer.ToJson(template));
                File.WriteAllText(MetaPath, JsonSerializer.Serialize(
                    new Meta { OriginalPath = originalPath, SavedUtc = DateTime.UtcNow },
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { /* best effort — never blocks the designer */ }
        }

        /// <summary>
        /// The template file alone decides whether a snapshot exists. A missing or null metadata
        /// file gives an empty Meta, with a null path and SavedUtc equal to DateTime.MinValue.
        /// </summary>
        public static (LabelTemplate template, Meta meta)? TryRead()
        {
            try
            {
                if (!File.Exists(TemplatePath)) return null;
                var tpl = TemplateSerializer.FromJson(File.ReadAllText(TemplatePath));
                var meta = File.Exists(MetaPath)
                    ? JsonSerializer.Deserialize<Meta>(File.ReadAllText(MetaPath)) ?? new Meta()
                    : new Meta();
                return (tpl, meta);
            }
            catch
            {
                // A failure to read or parse either file deletes both, so a broken snapshot is not
                // offered again on every launch.
                Clear();
                return null;
            }
        }

        public static void Clear()
        {
            try
            {
                if (File.Exists(TemplatePath)) File.Delete(TemplatePath);
                if (File.Exists(MetaPath)) File.Delete(MetaPath);
            }
            catch { /* best effort */ }
        }
    }
}
