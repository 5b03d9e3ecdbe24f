/*
 * Loads a table of string cells whose first record becomes Columns and whose remaining non-blank
 * records become Rows. Load picks the path: web addresses go through LoadFromUrl, which downloads
 * or falls back to a per-address cache file and then lets ParseBytes choose Excel or CSV by the
 * leading bytes; local .xlsx/.xls files go to LoadExcel and all other files go to LoadCsv. Both
 * CSV paths share ParseCsv, and both Excel paths share LoadExcelStream and FormatCell.
 * GetSheetNames writes the same cache file as LoadFromUrl, so the sheet list matches the copy that
 * is later loaded.
 */
using System.Security.Cryptography;
using System.Text;
using ExcelDataReader;
using Bratedex.LabelStudio.Models;

namespace Bratedex.LabelStudio.Services;

/// A small column-oriented data set loaded from a CSV file, a single Excel sheet,
/// the records currently in the label design, or a web address.
/// Used to source, drive, filter, and fill label elements.
public class DataSource
{
    /// <summary>
    /// An empty FilePath marks a source built by FromRecords, and DisplayName relies on that.
    /// </summary>
    public string FilePath { get; private init; } = "";
    public string[] Columns { get; private init; } = [];
    /// <summary>
    /// CSV rows are not padded, so a row can be shorter than Columns; GetValue returns "" for the
    /// missing cells.
    /// </summary>
    public List<string[]> Rows { get; private init; } = [];
    public string? SheetName { get; private init; }
    /// True when a web address could not be reached and a previously
    /// downloaded copy was used instead.
    public bool LoadedFromCache { get; private init; }

    /// <summary>
    /// Pairs of description|pattern for a file dialog; .txt is grouped with CSV and is parsed as
    /// CSV by Load.
    /// </summary>
    public const string FileFilter =
        "Data files (*.csv;*.xlsx;*.xls;*.txt)|*.csv;*.xlsx;*.xls;*.txt" +
        "|CSV (*.csv;*.txt)|*.csv;*.txt|Excel (*.xlsx;*.xls)|*.xlsx;*.xls|All files (*.*)|*.*";

    /// <summary>
    /// One shared client serves every download and sheet listing.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        // A generous but bounded timeout keeps the editor responsive when the
        // host is slow or unreachable.
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes; the error message divides this back to 10.
    /// </summary>
    private const int MaxDownloadBytes = 10 * 1024 * 1024; // 10 MB data limit

    static DataSource()
    {
        // Legacy .xls (BIFF) files are encoded in code pages that .NET doesn't
        // expose by default (e.g. Windows-1251); register the provider once.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// A web source shows only its host, with ", cached copy" added when LoadedFromCache is set.
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(FilePath)
        ? "Records in this label"
        : IsUrl(FilePath) ? $"{new Uri(FilePath).Host} (web{(LoadedFromCache ? ", cached copy" : "")})"
                           : Path.GetFileName(FilePath);

    /// <summary>
    /// Null returns false; the scheme is compared without regard to case, and leading spaces cause
    /// a mismatch.
    /// </summary>
    public static bool IsUrl(string path) =>
        path is not null &&
        (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
         path.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns null for an out-of-range row or an unknown column, and "" for a known column that
    /// lies past the end of a short row; columnName must not be null.
    /// </summary>
    public string? GetValue(int rowIndex, string columnName)
    {
        if (rowIndex < 0 || rowIndex >= Rows.Count) return null;
        // Headers are trimmed and compared ignoring case, and the first match wins when headers
        // are duplicated.
        for (int i = 0; i < Columns.Length; i++)
            if (string.Equals(Columns[i]?.Trim(), columnName.Trim(), StringComparison.OrdinalIgnoreCase))
                return Rows[rowIndex].Length > i ? Rows[rowIndex][i] : "";
        return null;
    }

    /// Builds a data source from records of the label design: all records,
    /// or only the selected ones when selectedOnly is set.
    public static DataSource FromRecords(RecordTable table, bool selectedOnly = false)
    {
        var rows = new List<string[]>();
        foreach (var row in table.Rows)
        {
            if (selectedOnly && !row.Selected)                       continue;
            // Each row is sized to the column count: extra values are dropped, and missing or null
            // values become "".
            var values = new string[table.Columns.Count];
            for (int i = 0; i < values.Length; i++)
                values[i] = i < row.Values.Count ? row.Values[i] ?? "" : "";
            rows.Add(values);
        }
        return new DataSource { FilePath = "", Columns = table.Columns.ToArray(), Rows = rows };
    }

    public static DataSource Load(string path, string? sheetName = null)
    {
        // The extension is lowercased, so ".XLS" still counts as Excel; any other extension, or
        // none, is read as CSV.
        var source = IsUrl(path)
            ? LoadFromUrl(path, sheetName)
            : Path.GetExtension(path).ToLowerInvariant() is ".xlsx" or ".xls"
                ? LoadExcel(path, sheetName)
                : LoadCsv(path);
        // An empty file or sheet yields no Columns and is rejected here, while a file with only a
        // header row passes with zero Rows.
        if (source.Columns.Length == 0)
            throw new InvalidDataException("The file contains no header row.");
        return source;
    }

    /// Local file path web copies are remembered under (one per address).
    private static string UrlCachePath(string url)
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuateTo", "UrlCache");
        Directory.CreateDirectory(folder);
        // SHA-1 of the trimmed UTF-8 address gives 40 hex characters, and the first 20 are kept,
        // so the same address always maps to the same file.
        string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url.Trim()))).Substring(0, 20);
        return Path.Combine(folder, hash + ".dat");
    }

    /// Downloads the data from a web address; falls back to the last downloaded
    /// copy of that address when it cannot be reached (e.g. no connectivity).
    private static DataSource LoadFromUrl(string url, string? sheetName)
    {
        string cache = UrlCachePath(url);
        byte[] bytes;
        bool usedCache = false;
        try
        {
            // Blocks on the async call, and the whole body is buffered before the size check; a
            // timeout surfaces as TaskCanceledException.
            bytes = Http.GetByteArrayAsync(url).GetAwaiter().GetResult();
            // These InvalidDataExceptions don't match the catch filter below, so they propagate
            // and leave the cached copy unchanged.
            if (bytes.Length > MaxDownloadBytes)
                throw new InvalidDataException($"The download exceeds the {MaxDownloadBytes / (1024 * 1024)} MB data limit.");
            if (bytes.Length == 0)
                throw new InvalidDataException("The address returned no data.");
            // A successful download replaces the previous cached copy.
            File.WriteAllBytes(cache, bytes);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            if (!File.Exists(cache))
                throw new InvalidDataException(
                    $"Could not reach {new Uri(url).Host} and no cached copy exists yet.\n({ex.Message})");
            bytes = File.ReadAllBytes(cache);
            usedCache = true;
        }

        var source = ParseBytes(bytes, url, sheetName);
        // The properties are init-only, so the flag is set by copying into a new instance.
        return usedCache
            ? new DataSource { FilePath = source.FilePath, SheetName = source.SheetName, Columns = source.Columns, Rows = source.Rows, LoadedFromCache = true }
            : source;
    }

    private static DataSource ParseBytes(byte[] bytes, string displayPath, string? sheetName)
    {
        // The content decides the format, not the address's extension, so an address without one
        // can still serve a workbook.
        bool isXlsx  = bytes.Length > 3 && bytes[0] == 'P' && bytes[1] == 'K';                       // PK\x03\x04 zip
        bool isLegacy = bytes.Length > 3 && bytes[0] == 0xD0 && bytes[1] == 0xCF;                   // OLE compound
        if (isXlsx || isLegacy)
        {
            using var stream = new MemoryStream(bytes, writable: false);
            return LoadExcelStream(stream, displayPath, sheetName);
        }

        // Decoded as UTF-8 unless a byte-order mark indicates another encoding.
        string text   = new StreamReader(new MemoryStream(bytes, writable: false), Encoding.UTF8, detectEncodingFromByteOrderMarks: true).ReadToEnd();
        var records   = ParseCsv(text);
        if (records.Count == 0) return new DataSource { FilePath = displayPath };
        return new DataSource
        {
            FilePath = displayPath,
            Columns  = records[0],
            Rows     = records.Skip(1).Where(r => r.Any(f => !string.IsNullOrWhiteSpace(f))).ToList(),
        };
    }

    /// Worksheet names of a spreadsheet (local file or web address), in tab order.
    public static List<string> GetSheetNames(string path)
    {
        // Returns an empty list instead of throwing when nothing is reachable or cached, or when
        // the data is not a workbook.
        if (IsUrl(path))
        {
            // Must match the worksheets LoadFromUrl reads from (its download/
            // cache), so the picker lists the sheets of the copy actually loaded.
            var cache = UrlCachePath(path);
            byte[] bytes;
            try
            {
                bytes = Http.GetByteArrayAsync(path).GetAwaiter().GetResult();
                // Only a non-empty download within the limit replaces the cache.
                if (bytes.Length > 0 && bytes.Length <= MaxDownloadBytes)
                    File.WriteAllBytes(cache, bytes);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                if (!File.Exists(cache)) return [];
                bytes = File.ReadAllBytes(cache);
            }
            bool isXlsx   = bytes.Length > 3 && bytes[0] == 'P' && bytes[1] == 'K';
            bool isLegacy = bytes.Length > 3 && bytes[0] == 0xD0 && bytes[1] == 0xCF;
            if (!(isXlsx || isLegacy)) return [];
            using var stream = new MemoryStream(bytes, writable: false);
            using var reader = ExcelReaderFactory.CreateReader(stream);
            var nameList = new List<string>();
            // An unnamed sheet is named by its position; the third sheet becomes "Sheet3" because
            // Count is 2 before the add.
            do { nameList.Add(reader.Name ?? $"Sheet{nameList.Count + 1}"); } while (reader.NextResult());
            return nameList;
        }

        if (Path.GetExtension(path).ToLowerInvariant() is not (".xlsx" or ".xls")) return [];
        // FileShare.ReadWrite lets the file be read while another process holds it open for
        // writing.
        using var fs     = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader2 = ExcelReaderFactory.CreateReader(fs);
        var names = new List<string>();
        do { names.Add(reader2.Name ?? $"Sheet{names.Count + 1}"); } while (reader2.NextResult());
        return names;
    }

    // ── CSV ───────────────────────────────────────────────────────────────────

    private static DataSource LoadCsv(string path)
    {
        using var fs   = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sr   = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        string    text = sr.ReadToEnd();
        var records    = ParseCsv(text);
        if (records.Count == 0) return new DataSource { FilePath = path };
        return new DataSource
        {
            FilePath = path,
            Columns  = records[0],
            Rows     = records.Skip(1).Where(r => r.Any(f => !string.IsNullOrWhiteSpace(f))).ToList(),
        };
    }

    /// RFC 4180-style CSV parser; handles quoted fields, embedded commas, CRLF/LF.
    private static List<string[]> ParseCsv(string text)
    {
        // A character-by-character state machine: current holds the field being built, fields
        // holds the current record, and inQuote tracks quoting.
        var records  = new List<string[]>();
        var fields   = new List<string>();
        var current  = new StringBuilder();
        bool inQuote = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuote)
            {
                if (c == '"')
                {
                    // A doubled quote inside quotes adds one literal quote, so "a""b" becomes a"b.
                    if (i + 1 < text.Length && text[i + 1] == '"') { current.Append('"'); i++; }
                    else inQuote = false;
                }
                else current.Append(c);
            }
            else switch (c)
            {
                // A quote outside quotes starts quoting even mid-field, so ab"c,d"e becomes the
                // single field abc,de.
                case '"':  inQuote = true; break;
                case ',':  fields.Add(current.ToString()); current.Clear(); break;
                case '\r':
                case '\n':
                    // CRLF counts as one break, and a lone CR or LF also ends a record; a blank
                    // line yields a one-empty-field record that the callers later drop.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    fields.Add(current.ToString()); current.Clear();
                    records.Add(fields.ToArray()); fields.Clear();
                    break;
                default:   current.Append(c); break;
            }
        }
        // Flushes a last record that has no trailing newline; "a,b\n1,2" gives [a,b] and [1,2],
        // and a trailing newline adds nothing.
        if (current.Length > 0 || fields.Count > 0) { fields.Add(current.ToString()); records.Add(fields.ToArray()); }
        return records;
    }

    // ── Excel ────────────────────────────────────────────────────────────────

    /// The file is opened with shared-read access, so a workbook
    /// kept open by Excel can still be read.
    private static DataSource LoadExcel(string path, string? sheetName)
    {
        using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return LoadExcelStream(fs, path, sheetName);
    }

    private static DataSource LoadExcelStream(Stream stream, string displayPath, string? sheetName)
    {
        using var reader = ExcelReaderFactory.CreateReader(stream);

        // With no sheet name, the reader stays on the first sheet.
        if (sheetName is not null)
        {
            bool found = false;
            // Breaks while positioned on the matching sheet, so the reads below use it.
            do { if (string.Equals(reader.Name, sheetName, StringComparison.OrdinalIgnoreCase)) { found = true; break; } }
            while (reader.NextResult());
            if (!found)
                throw new InvalidDataException(
                    $"Worksheet '{sheetName}' was not found in {(IsUrl(displayPath) ? new Uri(displayPath).Host : Path.GetFileName(displayPath))}.");
        }

        if (!reader.Read())
            return new DataSource { FilePath = displayPath, SheetName = reader.Name };

        // Header width is the FieldCount of the first row; later rows use their own FieldCount.
        string[] columns = new string[reader.FieldCount];
        for (int c = 0; c < reader.FieldCount; c++)
            columns[c] = FormatCell(reader.GetValue(c));

        var rows = new List<string[]>();
        while (reader.Read())
        {
            var row   = new string[reader.FieldCount];
            bool any  = false;
            for (int c = 0; c < reader.FieldCount; c++)
                any |= (row[c] = FormatCell(reader.GetValue(c))).Length > 0;
            if (any) rows.Add(row);
        }
        return new DataSource { FilePath = displayPath, SheetName = reader.Name, Columns = columns, Rows = rows };
    }

    /// <summary>
    /// Midnight dates print as date only; whole doubles below 1e15 print without decimals, so 42.0
    /// becomes "42" and 3.5 stays "3.5", both in invariant culture. Other doubles keep the 15
    /// significant digits a spreadsheet shows, so a formula's 14.374999999999998 prints 14.375.
    /// </summary>
    private static string FormatCell(object? value) => value switch
    {
        null          => "",
        DateTime dt   => dt.TimeOfDay == TimeSpan.Zero ? dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : dt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        double d      => Math.Abs(d % 1) < 1e-12 && Math.Abs(d) < 1e15 ? ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture) : d.ToString("G15", System.Globalization.CultureInfo.InvariantCulture),
        _             => value.ToString() ?? "",
    };
}
