/*
 * Keeps a CSV log of print jobs in the machine-wide application data folder. Append writes one row
 * per job, adding a header first when the file is new. ReadAll parses the rows back into Entry
 * records. Both work under one lock and swallow every exception, so logging and reading never
 * throw to the caller. Csv and SplitCsv are the matching quote-and-escape pair used for the text
 * fields.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Bratedex.LabelStudio.Services;

/// <summary>
/// One append-only CSV of print events the app writes itself. Lives in the machine-wide
/// ProgramData folder, so every user of the installation logs to the same file.
/// </summary>
public static class PrintHistory
{
    public static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "QuateTo", "print-history.csv");

    /// <summary>
    /// Serialises appends and reads within this process only.
    /// </summary>
    private static readonly object Gate = new();

    public sealed record Entry(DateTime When, string Label, string Printer, string JobType, int Quantity
                               , string Serial = "")
    {
        /// <summary>
        /// Formatted with the current culture, as a long weekday-day-month-year string used for
        /// display.
        /// </summary>
        public string Day => When.ToString("dddd d MMMM yyyy");
    }

    public static void Append(string label, string printer, string jobType, int quantity, string? serial = null)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Checked before the writer opens the file, because opening it in append mode
                // creates it, and the header would then never be written.
                bool isNew = !File.Exists(FilePath);
                using StreamWriter writer = new(FilePath, append: true, Encoding.UTF8);
                if (isNew)
                    writer.WriteLine("Date,Time,Label,Printer,Job type,Quantity,Printer S/N");
                // Local time, split into a date column and a time column in the invariant culture;
                // ReadAll joins them back with a space to parse.
                DateTime now = DateTime.Now;
                writer.WriteLine(string.Join(",",
                    now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    Csv(label), Csv(printer), Csv(jobType), quantity.ToString(CultureInfo.InvariantCulture),
                    Csv(serial ?? "")));
            }
        }
        catch
        {
        } // a failed audit line never breaks printing
    }

    /// <summary>
    /// Returns every row that parses, oldest first in file order; a missing file gives an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<Entry> ReadAll()
    {
        List<Entry> entries = [];
        try
        {
            if (!File.Exists(FilePath))
                return entries;
            string[] lines;
            // Reads under the same lock so a read never sees a line that an append in this process
            // has only half written.
            lock (Gate)
                lines = File.ReadAllLines(FilePath, Encoding.UTF8);
            // Assumes the first line is the header and skips it without checking.
            string pending = "";
            foreach (string physical in lines.Skip(1)) // header
            {
                // A quoted field holding a line break runs on to the next physical line: an odd
                // count of quotes means the row is still open.
                string line = pending + physical;
                if (line.Count(c => c == '"') % 2 == 1) { pending = line + "\n"; continue; }
                pending = "";
                // Rows with fewer than six fields, or whose date, time or quantity fails to parse,
                // are silently dropped. A seventh field, when present, becomes the serial.
                List<string> f = SplitCsv(line);
                // Old rows have six fields, new ones seven (Printer S/N empty on unmeterable printers).
                if (f.Count >= 6
                    && DateTime.TryParseExact(f[0] + " " + f[1], "yyyy-MM-dd HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime when)
                    && int.TryParse(f[5], out int qty))
                    entries.Add(new(when, f[2], f[3], f[4], qty, f.Count > 6 ? f[6] : ""));
            }
        }
        catch
        {
        }
        // After an exception, the entries parsed so far are still returned.
        return entries;
    }

    /// <summary>
    /// Quotes a field only if it holds a comma, a quote or a newline, doubling inner quotes; for
    /// example Box "A", large becomes "Box ""A"", large".
    /// </summary>
    private static string Csv(string s) =>
        s is not null && (s.Contains(',') || s.Contains('"') || s.Contains('\n'))
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s ?? "";

    /// <summary>
    /// Reverses Csv for one line: inside quotes a doubled quote yields one quote and a comma is
    /// kept as text. The line "a,""b,c""" ends up as the two fields a and "b,c" read literally as
    /// b,c inside quotes.
    /// </summary>
    private static List<string> SplitCsv(string line)
    {
        List<string> fields = [];
        StringBuilder cell = new();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                // Looks ahead one character so that "" inside a quoted field gives a single quote,
                // then skips the second quote.
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else if (c == '"')
                    quoted = false;
                else
                    cell.Append(c);
            }
            else if (c == '"')
                quoted = true;
            else if (c == ',')
            {
                fields.Add(cell.ToString());
                cell.Clear();
            }
            else
                cell.Append(c);
        }
        // The last field has no trailing comma, so it is added after the loop; an empty line gives
        // one empty field.
        fields.Add(cell.ToString());
        return fields;
    }
}
