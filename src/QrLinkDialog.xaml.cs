/*
 * Lets the user choose a link pattern for a QR code, edit the resulting URL and insert {column}
 * placeholders from the given data columns, with an optional caption. Choosing a pattern rewrites
 * the URL from the selected column. The caller reads Url and Caption after Add closes the dialog
 * with a true result, and Add refuses an empty link.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bratedex.LabelStudio;

/// <summary>
/// Builds a QR code that points at a link instead of carrying the data itself.
///
/// A printed label cannot change later, and a QR code frozen as plain text can
/// only ever point where it pointed at the moment of printing. Encoding a
/// redirect instead leaves the destination in the customer's own hands: the URL
/// carries an item identifier, the customer redirects it on their website, and a
/// special, an expiry or a dead product is handled by changing where the redirect
/// points — no reprinting.
/// </summary>
public partial class QrLinkDialog : Window
{
    /// <summary>
    /// Placeholder column used when no column is selected; it is the first data column, or
    /// "ProductCode" when none are given.
    /// </summary>
    private readonly string _tokenColumn;

    public string Url => UrlBox.Text.Trim();

    /// <summary>
    /// Null unless the box is ticked and holds non-blank text; the text is returned trimmed.
    /// </summary>
    public string? Caption =>
        CaptionCheck.IsChecked == true && CaptionBox.Text.Trim().Length > 0 ? CaptionBox.Text.Trim() : null;

    public QrLinkDialog(IEnumerable<string> dataColumns)
    {
        InitializeComponent();

        var columns = dataColumns.ToList();
        foreach (var column in columns) ColumnCombo.Items.Add(column);
        var hasColumns = columns.Count > 0;
        // With no data columns there is nothing to insert, so the combo and the insert button are
        // both disabled.
        ColumnCombo.IsEnabled = InsertTokenButton.IsEnabled = hasColumns;
        if (hasColumns) ColumnCombo.SelectedIndex = 0;

        // The grid-driven pattern is the recommended one, and the first offered.
        _tokenColumn = hasColumns ? columns[0] : "ProductCode";
        // This selection fires Pattern_Changed, so _tokenColumn has to be assigned above it.
        PatternCombo.SelectedIndex = 0;
    }

    private void Pattern_Changed(object sender, RoutedEventArgs e)
    {
        // Falls back to _tokenColumn when no column is selected or the combo is not yet available.
        var column = (ColumnCombo?.SelectedItem as string) ?? _tokenColumn;

        // Each pattern replaces the whole URL, so anything typed into the link box is lost when
        // the pattern changes.
        switch (PatternCombo.SelectedIndex)
        {
            case 0:
                // The tripled braces produce literal braces around the column name, so a column
                // "Sku" gives a placeholder "{Sku}".
                UrlBox.Text = $"https://www.example.co.za/q/{{{column}}}";
                PatternHint.Text = "The label carries a short per-item link; a redirect on the customer's website decides " +
                                   "where it goes — product page today, a special next week — with no reprinting.";
                break;

            case 1:
                UrlBox.Text = $"https://www.example.co.za/products/{{{column}}}";
                PatternHint.Text = "Each label links directly to its own product page. Simple, but the destination is fixed on " +
                                   "every printed label.";
                break;

            default:
                UrlBox.Text = "https://www.example.co.za/specials";
                PatternHint.Text = "Every label carries the same link — good for a specials or campaign page. No per-item " +
                                   "dimension, and fixed once printed.";
                break;
        }
    }

    private void InsertToken_Click(object sender, RoutedEventArgs e)
    {
        if (ColumnCombo.SelectedItem is not string name) return;

        // At the caret, so an identifier already typed in the URL is not overwritten.
        var at = UrlBox.CaretIndex;
        UrlBox.Text = UrlBox.Text.Insert(at, "{" + name + "}");
        // Puts the caret just past the closing brace: with the caret at 5 and the name "Sku", five
        // characters go in and the caret ends at 10.
        UrlBox.CaretIndex = at + name.Length + 2;
        UrlBox.Focus();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (Url.Length == 0)
        {
            MessageBox.Show(this, "Enter the link the QR code should carry.", "Add QR link",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Only the trimmed URL is checked; the dialog does not check that it is a well-formed link
        // or contains a placeholder.
        DialogResult = true;
    }
}
