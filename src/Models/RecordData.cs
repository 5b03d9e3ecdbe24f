/*
 * Holds an imported table as column names and rows whose values match those names by position.
 * Clone copies both lists and every row, so a copy can be edited without touching the source.
 */
namespace Bratedex.LabelStudio.Models;

/// <summary>
/// A rectangular, row-major table of string data.
/// </summary>
public class RecordTable
{
    public List<string> Columns { get; set; } = [];
    public List<RecordRow> Rows { get; set; } = [];

    /// <summary>
    /// A table with headers but no rows, or rows but no headers, counts as having no data.
    /// </summary>
    public bool HasData => Columns.Count > 0 && Rows.Count > 0;

    public RecordTable Clone() => new()
    {
        Columns = [..Columns],
        Rows = Rows.ConvertAll(r => r.Clone()),
    };
}

/// <summary>
/// One record row. <see cref="Selected"/> defaults to checked; <see cref="Values"/> holds the
/// row's values by position.
/// </summary>
public class RecordRow
{
    /// <summary>Row is included in a run.</summary>
    public bool Selected { get; set; } = true;

    /// <summary>Column values, in the source's own column order.</summary>
    public List<string> Values { get; set; } = [];

    public RecordRow Clone() => new()
    {
        Selected = Selected,
        Values = [..Values],
    };
}
