/*
 * Shows a column's data values as a tick list for a repeated element, and on OK joins the ticked
 * ones into a comma-separated Result. Values from the data are trimmed, blanks dropped,
 * de-duplicated and sorted, all ignoring case. Current values not found among them follow at the
 * end, ticked and marked, so they stay unless the user unticks them.
 */
using System.ComponentModel;
using System.Windows;

namespace Bratedex.LabelStudio;

/// <summary>
/// Tick which data values a repeated element shows on, instead of typing them
/// as a comma-separated list. Values stored on the element but
/// absent from the data are NOT dropped — typed-by-hand groups survive a
/// refresh from a field that doesn't hold them.
/// </summary>
public partial class PickValuesWindow : Window
{
    public sealed class Item : INotifyPropertyChanged
    {
        public string Value { get; init; } = "";
        public string Caption { get; init; } = "";
        bool _isChecked;
        /// <summary>
        /// Raises PropertyChanged only on a real change, so the ticked state and the bound check
        /// box stay in step.
        /// </summary>
        public bool IsChecked { get => _isChecked; set { if (_isChecked != value) { _isChecked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); } } }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly List<Item> _items = [];

    public string Result { get; private set; } = "";

    public PickValuesWindow(string column, IEnumerable<string> distinctValues, IEnumerable<string> currentValues)
    {
        InitializeComponent();
        HeaderText.Text = "Tick the “" + column + "” values that should show this element. Values typed by hand that the data does not hold yet are kept and marked.";
        // Case-insensitive, so a stored "red" ticks a data value "RED"; blank or whitespace-only
        // entries are dropped.
        var current = new HashSet<string>(currentValues.Select(v => v.Trim()).Where(v => v.Length > 0), StringComparer.OrdinalIgnoreCase);

        var inData = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in distinctValues.Select(v => v.Trim()).Where(v => v.Length > 0)
                     .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.OrdinalIgnoreCase))
        {
            inData.Add(value);
            // Distinct keeps the first spelling seen in the data, and that spelling is what Result
            // returns.
            _items.Add(new Item { Value = value, Caption = value, IsChecked = current.Contains(value) });
        }
        // Preserved values the data doesn't (currently) hold.
        foreach (var value in current.Where(v => !inData.Contains(v)).OrderBy(v => v, StringComparer.OrdinalIgnoreCase))
            _items.Add(new Item { Value = value, Caption = value + "  (not in the data)", IsChecked = true });

        ValuesList.ItemsSource = _items;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Follows list order, data values first, e.g. ticking "A" and "C" gives "A, C"; setting
        // DialogResult closes the dialog.
        Result = string.Join(", ", _items.Where(i => i.IsChecked).Select(i => i.Value));
        DialogResult = true;
    }
}
