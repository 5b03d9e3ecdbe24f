/*
 * Turns the print dialog's row text into zero-based data-row indices. ParseSpec checks the whole
 * text and either throws ArgumentException or returns every row exactly once, in ascending order.
 * Range returns the values between its bounds as given, with none of the 1-based shift that
 * ParseSpec applies.
 */
namespace Bratedex.LabelStudio.Services;

/// Parses the print dialog's row text ("7", "1-25", "3,17,42-50") into data-row indices. Rows are
/// positions in the loaded CSV's data rows — not the CSV's own 1-based row numbering (which counts
/// the header line, so data row 1 matches CSV row 2).
public static class RowSelection
{
    /// <summary>
    /// Every selected data-row index, sorted and deduplicated, 0 to <paramref name="rowCount"/>-1.
    /// "3,3" means print row 3 once; "5-2" and any non-number or empty entry throw
    /// ArgumentException.
    /// </summary>
    public static IReadOnlyList<int> ParseSpec(string spec, int rowCount)
    {
        // Both checks run before any parsing, so an empty spec is rejected even when no rows are
        // loaded.
        if (string.IsNullOrWhiteSpace(spec))
            throw new ArgumentException("Row selection is empty.");
        if (rowCount <= 0)
            throw new ArgumentException("No data rows are loaded.");

        // A sorted set both removes duplicates and orders the result: "5,1-3" becomes 0,1,2,4.
        SortedSet<int> selected = [];
        foreach (string rawEntry in spec.Split(','))
        {
            // Spaces around entries are allowed: " 7 , 9" parses like "7,9".
            string entry = rawEntry.Trim();
            if (entry.Length == 0)
                throw new ArgumentException($"Row selection \"{spec}\" contains an empty entry — use forms like 7, 1-25 or 3,17,42-50.");

            // The first dash splits a range, so "-3" has an empty start and is rejected, and
            // negative rows cannot be written.
            int dash = entry.IndexOf('-');
            if (dash < 0)
            {
                // Single rows are 1-based and checked against rowCount; with rowCount 60, "60"
                // gives index 59 and "61" throws.
                if (!int.TryParse(entry, out int row) || row < 1 || row > rowCount)
                    throw new ArgumentException($"Row \"{entry}\" is not a row between 1 and {rowCount}.");
                selected.Add(row - 1);
            }
            else
            {
                string fromText = entry[..dash].Trim();
                string toText = entry[(dash + 1)..].Trim();
                // Only the start is checked against 1 and only the end against rowCount; once from
                // ≤ to also holds, both ends are in range.
                if (!int.TryParse(fromText, out int fromRow) || !int.TryParse(toText, out int toRow)
                    || fromRow < 1 || toRow > rowCount || fromRow > toRow)
                    throw new ArgumentException($"Range \"{entry}\" must be like 1-{rowCount} (1-based, from ≤ to).");
                // Each row in the range is shifted down by one: "42-50" adds indices 41 to 49.
                for (int row = fromRow; row <= toRow; row++)
                    selected.Add(row - 1);
            }
        }
        // Copies the set out as a list, still ascending and without duplicates.
        return selected.ToList();
    }

    /// The whole «from»–«to» window, clamped to zero rows when inverted — the print queue in order.
    public static IReadOnlyList<int> Range(int fromRow, int toRow)
        => toRow < fromRow ? Array.Empty<int>() : System.Linq.Enumerable.ToList(Enumerable.Range(fromRow, toRow - fromRow + 1));
}
