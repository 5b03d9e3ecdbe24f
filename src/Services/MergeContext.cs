/*
 * Expands placeholders for one printed label. A bound field takes its value from the current data
 * row, then any {Name} tokens inside that value are replaced with counter, date, time or column
 * values. ForCut derives the context for the Nth label of a run by moving row index and counter
 * forward together, so one base context drives a whole batch. Tokens that cannot be resolved stay
 * as literal text, or become humanised names when SampleFallback is on.
 */
using System.Text.RegularExpressions;
using Bratedex.LabelStudio.Models;

namespace Bratedex.LabelStudio.Services;

/// <summary>
/// Per-cut merge context: binds a label to one row of a data source, exposes
/// <c>{Counter}</c> / <c>{Date}</c> / <c>{Time}</c>, and expands <c>{Token}</c> placeholders.
/// </summary>
public class MergeContext
{
    public DataSource? Data           { get; init; }
    /// <summary>0-based data-row index this cut merges (ignored when <see cref="Data"/> is null/unnumbered).</summary>
    public int         RowIndex       { get; init; } = -1;
    /// <summary>Current value of <c>{Counter}</c> for this cut.</summary>
    public long        Counter        { get; init; } = 1;
    /// <summary>
    /// Minimum digit count for the counter; 0 means no padding, and longer numbers are never cut.
    /// With padding 4, counter 7 prints "0007".
    /// </summary>
    public int         CounterPadding { get; init; }
    /// <summary>
    /// Designer preview only: when a token has no real value, fall back to a readable
    /// humanised label (<c>{ProductName}</c> → "Product Name") instead of leaving the braces.
    /// Never set for actual printing.
    /// </summary>
    public bool        SampleFallback { get; init; }

    /// <summary>"ProductName" → "Product Name" (inserts a space at lower→Upper boundaries).</summary>
    private static string Humanise(string name)
    {
        // Underscores become spaces first, then a space goes before each capital that follows a
        // lowercase letter or digit: "product_name" gives "Product name", "SKU2Code" gives "SKU2
        // Code".
        var spaced = Regex.Replace(name.Replace('_', ' '), @"(?<=[a-z0-9])(?=[A-Z])", " ");
        return spaced.Length == 0 ? spaced : char.ToUpper(spaced[0]) + spaced[1..];
    }

    /// <summary>
    /// An index of 0 or less returns this same instance. With RowIndex 3 and Counter 10, ForCut(2)
    /// gives row 5 and counter 12, while RowIndex -1 stays -1.
    /// </summary>
    public MergeContext ForCut(int index) =>
        index <= 0 ? this :
        new MergeContext
        {
            Data = Data, RowIndex = RowIndex < 0 ? RowIndex : RowIndex + index,
            Counter = Counter + index, CounterPadding = CounterPadding, SampleFallback = SampleFallback
        };

    /// <summary>
    /// The value a binding resolves to: the row value when attached, else the raw
    /// text (or, in preview, the binding name humanised — "ProductName" → "Product
    /// Name"), with <c>{Token}</c> placeholders expanded.
    /// </summary>
    public string Resolve(string binding, string raw)
    {
        var value = raw ?? "";
        if (!string.IsNullOrWhiteSpace(binding))
        {
            // Skipped entirely for a blank binding; a null result, including when no Data is
            // attached, keeps the raw text.
            var v = Data?.GetValue(RowIndex, binding);
            if (v != null) value = v;
            else if (SampleFallback) value = Humanise(binding);   // preview-only
        }
        // Runs a single pass, and replacement text is not rescanned, so braces inside a resolved
        // value are left as they are.
        return TokenRegex.Replace(value, m =>
        {
            var tok = ResolveToken(m.Groups[1].Value);
            if (tok != null) return tok;
            return SampleFallback ? Humanise(m.Groups[1].Value) : m.Value;   // preview-only
        });
    }

    /// <summary>
    /// Matches only innermost brace pairs: in "{{A}}" only "{A}" is replaced. Names may contain
    /// spaces, dots or colons.
    /// </summary>
    internal static readonly Regex TokenRegex = new(@"\{([^{}]+)\}", RegexOptions.Compiled);
    /// <summary>
    /// Accepts "Counter", "counter+5" or "Counter + 5"; only addition matches, so "Counter-1" falls
    /// through to the column lookup.
    /// </summary>
    private static readonly Regex CounterRegex =
        new(@"^Counter\s*(?:\+\s*(\d+))?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private string? ResolveToken(string name)
    {
        var cm = CounterRegex.Match(name);
        if (cm.Success)
        {
            var off = cm.Groups[1].Success ? long.Parse(cm.Groups[1].Value) : 0L;
            // Counter 5, padding 3 and "{Counter+2}" give "007".
            return (Counter + off).ToString().PadLeft(CounterPadding, '0');
        }
        // Local clock, read anew for each token; "HH" is 24-hour time.
        if (name.Equals("Date", StringComparison.OrdinalIgnoreCase)) return DateTime.Now.ToString("yyyy-MM-dd");
        if (name.Equals("Time", StringComparison.OrdinalIgnoreCase)) return DateTime.Now.ToString("HH:mm");

        // Null here, including when no Data is attached, makes Resolve keep the token or humanise
        // it.
        return Data?.GetValue(RowIndex, name);   // column / column.number / column:yyyy-MM-dd
    }

    /// <summary>
    /// A context for one row of a record table (the records kept in a label), counting from
    /// <paramref name="counterOverride"/>.
    /// </summary>
    public static MergeContext FromRow(RecordTable table, int row, long counterOverride) => new()
    {
        Data = DataSource.FromRecords(table), RowIndex = row, Counter = counterOverride
    };

    /// <summary>True if any text or barcode element references <c>{Counter}</c>.</summary>
    public static bool UsesCounter(LabelTemplate template) =>
        template.Elements.Any(e =>
            (e as TextElement)?.Text is { } t && t.Contains("{Counter", StringComparison.OrdinalIgnoreCase) ||
            (e as BarcodeElement)?.Value is { } v && v.Contains("{Counter", StringComparison.OrdinalIgnoreCase));
}
