/*
 * Keeps one machine-wide preferences object, read from a JSON file under the common application
 * data folder the first time the class is used, and written back whole by Save. Callers change
 * Current in place and then call Save. The colour and recent-file helpers do both steps for them,
 * and the colour helpers also raise MyColoursChanged afterwards. Every read and write swallows its
 * own errors, so a missing, unreadable or locked file only means defaults or a lost write, never
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Bratedex.LabelStudio.Services
{
    /// <summary>Persistent user preferences, stored in
    /// %ProgramData%\QuateTo\settings.json (shared across every
    /// Windows account/user on the machine — app data, no personal info).</summary>
    public static class AppSettings
    {
        /// <summary>
        /// Worked out once per process, and every Windows account on the machine uses this same
        /// path, so one user's save replaces the whole file for all of them.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuateTo", "settings.json");

        /// <summary>
        /// Palette entry. Name is the key that SaveMyColour and RemoveMyColour match ignoring case,
        /// and Hex is stored exactly as given, without any check.
        /// </summary>
        public sealed class NamedColour
        {
            public string Name { get; set; } = "";
            public string Hex { get; set; } = "";
        }

        /// <summary>
        /// The whole JSON document. System.Text.Json fills it through the public setters, so a key
        /// missing from the file keeps the initializer default here, and a renamed property loses
        /// its stored value on the next load.
        /// </summary>
        public sealed class Model
        {
            public sealed class OkiEntry
            {
                public double PriceRand { get; set; }
                public double Yield { get; set; }
            }

            public sealed class InkChannel
            {
                public double PriceRand { get; set; }
                /// <summary>
                /// Every channel starts with a 50 ml yield and a zero price and consumption until
                /// the user edits it.
                /// </summary>
                public double YieldMl { get; set; } = 50;
                public double ConsumptionMlPerM2 { get; set; }
            }

            public bool ShowWelcome { get; set; } = true;

            /// <summary>Last camera chosen in the capture window, if the choice was remembered.</summary>
            public string? PreferredCameraId { get; set; }

            public double UiPanelScale { get; set; } = 1;
            public bool ShowSidebar { get; set; } = true;
            public bool ShowPropertiesPanel { get; set; } = true;

            /// <summary>Chosen target printer name, or "Auto-detect".</summary>
            public string TargetPrinter { get; set; } = "Auto-detect";

            /// <summary>Mono K ink + media cost estimate — editable defaults.</summary>
            public double InkCartridgePriceRand { get; set; }
            public double InkCartridgeYieldMl { get; set; } = 50;
            public double InkConsumptionMlPerM2 { get; set; } = 4;

            /// <summary>Per‑channel ink options (Epson branch).</summary>
            public InkChannel InkC { get; set; } = new InkChannel();
            public InkChannel InkM { get; set; } = new InkChannel();
            public InkChannel InkY { get; set; } = new InkChannel();
            public InkChannel InkK { get; set; } = new InkChannel();
            /// <summary>Default 0.9.</summary>
            public double GcrFactor { get; set; } = 0.9;

            /// <summary>The app‑wide ICC profile (path to a .icc/.icm on this machine).</summary>
            public string InkProfile { get; set; } = "";

            // ───── Cost estimator: brand + currency (defaults Epson / ZAR) ─────
            public string EstimatorBrand { get; set; } = "Epson";
            /// <summary>Currency anchor: ISO code + symbol.</summary>
            public string CurrencyCode { get; set; } = "ZAR";
            public string CurrencySymbol { get; set; } = "R";
            public InkChannel AfiniaC { get; set; } = new InkChannel();
            public InkChannel AfiniaM { get; set; } = new InkChannel();
            public InkChannel AfiniaY { get; set; } = new InkChannel();
            public InkChannel AfiniaK { get; set; } = new InkChannel();
            public double AfiniaGcr { get; set; } = 0.9;

            public string OkiModel { get; set; } = "Pro1050";
            /// <summary>
            /// Starts empty. Keys are whatever strings callers use, and the default dictionary
            /// comparison is case-sensitive.
            /// </summary>
            public Dictionary<string, OkiEntry> OkiConsumables { get; set; } = new Dictionary<string, OkiEntry>();
            public double OkiWhiteCoverPct { get; set; }
            public double OkiGapHMm { get; set; } = 3;
            public double OkiGapVMm { get; set; } = 3;

            /// <summary>User-defined palette colours (persisted). Defaults to empty;
            /// populated only by actual use.</summary>
            public List<NamedColour> MyColours { get; set; } = new List<NamedColour>();

            /// <summary>Most-recently-opened .bratedex files (most recent first), at most six.
            /// Persists across launches.</summary>
            public List<string> RecentFiles { get; set; } = new List<string>();
        }

        /// <summary>
        /// Set by Load when the class is first touched, so the file is read at most once per
        /// process. Later changes to the file on disk are not picked up, and this one instance is
        /// what Save writes back.
        /// </summary>
        public static Model Current { get; } = Load();

        /// <summary>
        /// Raised with a null sender. Because Save hides its own failures, listeners are told of a
        /// change even when nothing reached the disk.
        /// </summary>
        public static event EventHandler? MyColoursChanged;

        /// <summary>
        /// A missing file, JSON that fails to parse, or a literal null all give a fresh Model. A
        /// file that parses keeps its values, and defaults only fill the keys it lacks.
        /// </summary>
        private static Model Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<Model>(File.ReadAllText(FilePath)) ?? new Model();
            }
            catch { /* unreadable settings → defaults */ }
            return new Model();
        }

        /// <summary>Upsert a user colour (case‑insensitive by name) and persist.</summary>
        public static void SaveMyColour(string name, string hex)
        {
            try
            {
                var l = Current.MyColours;
                // Removing first makes this an upsert: saving "Red" after "red" leaves one entry,
                // named "Red", with the new hex.
                l.RemoveAll(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                l.Add(new NamedColour { Name = name, Hex = hex });
                // Keeps the list sorted by name ignoring case, so adding "blue" to Amber and Coral
                // gives the order Amber, blue, Coral.
                l.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                Save();
                // Any exception thrown by a handler is swallowed by the catch below.
                MyColoursChanged?.Invoke(null, EventArgs.Empty);
            }
            catch { /* persistence best effort */ }
        }

        public static void RemoveMyColour(string name)
        {
            try
            {
                // Removes every case-insensitive match. A name that is not in the list leaves the
                // list unchanged, but the method still saves and still raises the event.
                Current.MyColours.RemoveAll(c =>
                    string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                Save();
                MyColoursChanged?.Invoke(null, EventArgs.Empty);
            }
            catch { /* persistence best effort */ }
        }

        /// <summary>Move <paramref name="path"/> to the front of <see cref="Model.RecentFiles"/>
        /// (case-insensitive, so re-opening a file already in the list just reorders it rather
        /// than creating a duplicate entry).</summary>
        public static void TouchRecent(string path)
        {
            try
            {
                var l = Current.RecentFiles;
                // Dropping any existing match before inserting keeps one entry per path ignoring
                // case. The entry keeps the casing passed in this time.
                l.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                l.Insert(0, path);
                // Caps the list at six: with seven entries after the insert, RemoveRange(6, 1)
                // drops the oldest one at index 6.
                if (l.Count > 6) l.RemoveRange(6, l.Count - 6);
                Save();
            }
            catch { /* persistence best effort */ }
        }

        /// <summary>
        /// Writes the entire Current model, indented, not just the changes. This is also the method
        /// callers use after setting Model properties directly, as CameraCapture does.
        /// </summary>
        public static void Save()
        {
            try
            {
                // Creating the folder first lets the very first save on a fresh machine succeed.
                // FilePath always has a parent folder.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(Current,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { /* persistence is best-effort — never stops the app */ }
        }
    }
}
