/*
 * Edits a label template's colour rules in a working copy keyed by column name, seeded from the
 * template's value styles, and writes them back only when OK is pressed. The column box lists
 * columns from the active data, then the template's records, then any existing rule's column.
 * Choosing a column rebinds the grid to that column's rows and rebuilds the suggestion list and
 * the element tick boxes. Rows come from "Add value" or from the data's distinct values, and
 * colours are set through the picker dialog. OK rebuilds every non-empty rule, but reassigns
 * elements only for the column selected at that moment.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;
namespace Bratedex.LabelStudio;

public partial class ColourRulesWindow : Window
{
    readonly LabelTemplate _template;
    readonly DataSource? _data;

    /// <summary>
    /// Raises change events so a grid cell's button text updates as soon as the picker sets a
    /// colour on the row.
    /// </summary>
    public sealed class Row : INotifyPropertyChanged
    {
        string _value = "", _fill = "", _stroke = "", _text = "";

        public string Value { get => _value; set { _value = value; Raise(nameof(Value)); } }
        public string FillColour { get => _fill; set { _fill = value; Raise(nameof(FillColour)); } }
        public string StrokeColour { get => _stroke; set { _stroke = value; Raise(nameof(StrokeColour)); } }
        public string TextColour { get => _text; set { _text = value; Raise(nameof(TextColour)); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// Case-insensitive keys let "Grade" and "grade" share one rule list, whichever spelling the
    /// column box shows.
    /// </summary>
    readonly Dictionary<string, ObservableCollection<Row>> _rules =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null when nothing is selected, which every handler checks before touching rows.
    /// </summary>
    string? CurrentColumn => ColumnCombo.SelectedItem as string;

    /// <summary>A column's working value list, created on demand.</summary>
    ObservableCollection<Row> Rows(string column)
    {
        // An empty list may be created here just by viewing a column; OK skips such empty lists.
        if (!_rules.TryGetValue(column, out var rows))
            _rules[column] = rows = new ObservableCollection<Row>();
        return rows;
    }

    /// <summary>The current column's distinct values, sorted.</summary>
    public ObservableCollection<string> DistinctValues { get; } = new();

    /// <summary>
    /// Suggestions and ticks are rebuilt before the null check, so both are left empty when no
    /// column is selected.
    /// </summary>
    void Column_Changed(object sender, SelectionChangedEventArgs e)
    {
        RefreshDistinctValues();
        RefreshElementTicks();
        var column = CurrentColumn;
        if (column is null) return;
        Grid.ItemsSource = Rows(column);
        StatusText.Text = $"{Rows(column).Count} value(s) defined for “{column}”.";
    }

    // ---------------- Which elements take this column's colours ----------------

    public sealed class ElementTick : INotifyPropertyChanged
    {
        public LabelElement Element { get; init; } = null!;
        /// <summary>"Serial (text) — follows Grade" — a clash is spelled out.</summary>
        public string Caption { get; init; } = "";
        public string Hint { get; init; } = "";
        bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            // Raises only on a real change, so setting the same value twice notifies nothing.
            set { if (_isChecked != value) { _isChecked = value;
                  PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); } }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Rebuilt on every column change, so ticks changed for one column are replaced by the
    /// elements' saved state when another column is chosen before OK.
    /// </summary>
    readonly List<ElementTick> _elementTicks = new();

    /// <summary>
    /// One tick box per element — which element takes the current column's
    /// colours. An element follows only one column, so ticking here MOVES the
    /// tick from whatever it follows now.
    /// </summary>
    void RefreshElementTicks()
    {
        _elementTicks.Clear();
        // With no column selected the list stays empty and no element is shown.
        if (CurrentColumn is { } column)
            foreach (var el in _template.Elements)
            {
                var kind = el switch
                {
                    TextElement     => "text",
                    BarcodeElement  => "barcode",
                    ShapeElement    => "shape",
                    ImageElement    => "image",
                    _               => "element"
                };
                // An element with a blank column follows nothing: it is neither following nor
                // elsewhere, so its caption carries no note.
                var isFollowing = string.Equals(el.ColourByColumn, column,
                    StringComparison.OrdinalIgnoreCase);
                var elsewhere = !isFollowing
                    && !string.IsNullOrWhiteSpace(el.ColourByColumn);
                _elementTicks.Add(new ElementTick
                {
                    Element = el,
                    Caption = $"{el.Name} ({kind})" +
                              (elsewhere ? $" — follows {el.ColourByColumn}" : ""),
                    Hint    = elsewhere
                            ? $"Currently follows the “{el.ColourByColumn}” rule. " +
                              $"Ticking moves it to “{column}” — an element follows one column."
                            : $"Tick to have “{column}”’s rule choose this element’s colours.",
                    IsChecked = isFollowing
                });
            }

        // The same List instance is reused and sends no change notice, so the source is cleared
        // first to make the control re-read it.
        ElementsList.ItemsSource = null;            // let it rebuild
        ElementsList.ItemsSource = _elementTicks;
    }

    public ColourRulesWindow(LabelTemplate template, DataSource? activeData = null)
    {
        InitializeComponent();
        _template = template;
        _data = activeData;

        // Seed the working copy with the label's existing rules.
        foreach (var st in template.ValueStyles)
        {
            // Assignment, not Add, so a later style whose column differs only by letter case
            // replaces the earlier one.
            _rules[st.Column] = new ObservableCollection<Row>(
                st.Options.Select(o => new Row { Value = o.Value,
                    FillColour = o.FillColour, StrokeColour = o.StrokeColour, TextColour = o.TextColour }));
        }

        foreach (var col in Columns())
            ColumnCombo.Items.Add(col);

        // Setting the index fires Column_Changed, which needs the rules and column list filled
        // above to show the first column's rows.
        if (ColumnCombo.Items.Count > 0)
            ColumnCombo.SelectedIndex = 0;
        else
            StatusText.Text = "This label has no data columns yet — load a data file, " +
                              "or add records, first.";
    }

    /// <summary>
    /// Columns are merged in order, keeping the first spelling seen; for example, data "Grade" and
    /// a records column "grade" show once, as "Grade".
    /// </summary>
    IEnumerable<string> Columns()
    {
        var seen = new List<string>();

        if (_data is not null)
            foreach (var c in _data.Columns)
                if (!seen.Contains(c, StringComparer.OrdinalIgnoreCase)) seen.Add(c);

        foreach (var c in _template.Records.Columns)
            if (!seen.Contains(c, StringComparer.OrdinalIgnoreCase)) seen.Add(c);

        // A rule's column with no label data yet — still show it, so an existing rule
        // is visible and editable.
        foreach (var c in _rules.Keys)
            if (!seen.Contains(c, StringComparer.OrdinalIgnoreCase)) seen.Add(c);

        return seen;
    }

    /// <summary>The combo's cell template — focused and opened on load.</summary>
    void ValueCombo_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox combo) return;
        combo.Focus();
        combo.IsDropDownOpen = true;
    }

    /// <summary>
    /// When active data exists, only its columns and rows are read; the template's records are used
    /// only without active data.
    /// </summary>
    void RefreshDistinctValues()
    {
        DistinctValues.Clear();
        var col = CurrentColumn;
        if (col is null) return;

        IEnumerable<string> values = Enumerable.Empty<string>();
        if (_data is not null)
        {
            var i = Array.FindIndex(_data.Columns,
                c => string.Equals(c, col, StringComparison.OrdinalIgnoreCase));
            if (i >= 0)
                values = _data.Rows.Select(r => i < r.Length ? r[i] ?? "" : "");
        }
        else
        {
            var i = _template.Records.Columns.FindIndex(
                c => string.Equals(c, col, StringComparison.OrdinalIgnoreCase));
            if (i >= 0)
                values = _template.Records.Rows.Select(
                    r => i < r.Values.Count ? r.Values[i] ?? "" : "");
        }

        // Trimmed, blank values dropped, then de-duplicated case-insensitively (the first spelling
        // kept) and sorted for the editing combo's list.
        foreach (var v in values
            .Select(v => v.Trim())
            .Where(v => v.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(v => v, StringComparer.OrdinalIgnoreCase))
            DistinctValues.Add(v);
    }

    void FromRecords_Click(object sender, RoutedEventArgs e)
    {
        var col = CurrentColumn;
        if (col is null) return;

        IEnumerable<string> values;
        // Takes values from the active data when present, otherwise from the template's records; a
        // column missing from that source stops with a message.
        if (_data is not null)
        {
            var i = Array.FindIndex(_data.Columns,
                c => string.Equals(c, col, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                MessageBox.Show(this, "That column is not in the label's data.",
                    "Colour rules", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            values = _data.Rows.Select(r => i < r.Length ? r[i] ?? "" : "");
        }
        else
        {
            var i = _template.Records.Columns.FindIndex(
                c => string.Equals(c, col, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                MessageBox.Show(this, "That column is not in this label's records.",
                    "Colour rules", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            values = _template.Records.Rows.Select(
                r => i < r.Values.Count ? r.Values[i] ?? "" : "");
        }

        var rows = Rows(col);
        int added = 0;
        foreach (var raw in values)
        {
            var v = raw.Trim();
            if (v.Length == 0) continue;
            // Compares trimmed values case-insensitively against existing rows, including rows
            // added earlier in this loop; for example, with an existing "b", the values "A", " a
            // ", "B" add only "A", so added is 1.
            if (rows.Any(r => string.Equals(r.Value?.Trim(), v, StringComparison.OrdinalIgnoreCase))) continue;
            // New rows get the default fill and text colours and no outline.
            rows.Add(new Row
            {
                Value = v,
                FillColour = "#0D4FA0",
                TextColour = "#FFFFFF",
            });
            added++;
        }

        StatusText.Text = added == 0
            ? "Every value already has a row."
            : $"Added {added} value(s) from the data — give each one its colours.";
    }

    /// <summary>The row a colour button in the grid belongs to.</summary>
    Row? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as Row;

    /// <summary>
    /// A null result means the picker was closed without OK, so the colour stays; an empty string
    /// from Clear blanks it.
    /// </summary>
    void PickFill_Click(object sender, RoutedEventArgs e)   { if (RowOf(sender) is { } r) { var h = Pick(r.FillColour);   if (h is not null) r.FillColour   = h; } }
    void PickStroke_Click(object sender, RoutedEventArgs e) { if (RowOf(sender) is { } r) { var h = Pick(r.StrokeColour); if (h is not null) r.StrokeColour = h; } }
    void PickText_Click(object sender, RoutedEventArgs e)   { if (RowOf(sender) is { } r) { var h = Pick(r.TextColour);   if (h is not null) r.TextColour   = h; } }

    /// <summary>Opens the colour wheel seeded with the cell's current colour.</summary>
    string? Pick(string? current)
    {
        var win = new ColourPickerWindow(current ?? "") { Owner = this };
        return win.ShowDialog() == true ? win.SelectedHex : null;
    }

    void AddValue_Click(object sender, RoutedEventArgs e)
    {
        var col = CurrentColumn;
        if (col is null) return;
        // Starts with an empty value; if left empty, OK drops it from the saved options.
        var row = new Row { Value = "", FillColour = "#0D4FA0", TextColour = "#FFFFFF" };
        var rows = Rows(col);
        rows.Add(row);
        StatusText.Text = $"{rows.Count} value(s) defined for “{col}”.";

        Grid.SelectedItem = row;
        Grid.ScrollIntoView(row);
        // The current cell must be the Value column before BeginEdit, so the editing combo loads
        // and ValueCombo_Loaded focuses it and opens its list.
        Grid.CurrentCell = new DataGridCellInfo(row, Grid.Columns[0]);
        Grid.BeginEdit();
    }

    void RemoveValue_Click(object sender, RoutedEventArgs e)
    {
        var col = CurrentColumn;
        // The grid shows only the current column's rows, so the selection is removed from that
        // column's list.
        if (col is null || Grid.SelectedItem is not Row sel) return;
        var rows = Rows(col);
        rows.Remove(sel);
        StatusText.Text = $"{rows.Count} value(s) defined for “{col}”.";
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        var rules = new List<ValueStyle>();
        foreach (var (col, rows) in _rules)
        {
            // Columns with no rows are left out; a column whose rows all have blank values still
            // yields a rule with no options.
            if (rows.Count == 0) continue;
            rules.Add(new ValueStyle
            {
                Column = col,
                Options = rows
                    .Select(r => new ValueStyleOption
                    {
                        Value = r.Value?.Trim() ?? "",
                        FillColour   = string.IsNullOrWhiteSpace(r.FillColour)   ? null : r.FillColour.Trim(),
                        StrokeColour = string.IsNullOrWhiteSpace(r.StrokeColour) ? null : r.StrokeColour.Trim(),
                        TextColour   = string.IsNullOrWhiteSpace(r.TextColour)   ? null : r.TextColour.Trim(),
                    })
                    .Where(o => o.Value.Length > 0)
                    .ToList(),
            });
        }

        // Replaces the template's whole rule list, so rules of columns no longer present are gone.
        _template.ValueStyles = rules;

        // One column's rule, applied to the elements ticked. An element that
        // followed a DIFFERENT column is moved — one rule per element.
        var column = CurrentColumn;
        // Only elements whose tick differs from their saved state change; an unticked element
        // following another column keeps it, while ticking moves it here.
        if (column is not null)
            foreach (var tick in _elementTicks)
            {
                var isFollowing = string.Equals(tick.Element.ColourByColumn, column,
                    StringComparison.OrdinalIgnoreCase);
                if (tick.IsChecked && !isFollowing)
                    tick.Element.ColourByColumn = column;
                else if (!tick.IsChecked && isFollowing)
                    tick.Element.ColourByColumn = null;
            }

        var summary = new List<string>();
        foreach (var st in rules)
        {
            // Counted after the reassignment above, so the summary reflects the ticks just
            // applied.
            int n = _template.Elements.Count(el =>
                string.Equals(el.ColourByColumn, st.Column, StringComparison.OrdinalIgnoreCase));
            summary.Add($"  • {st.Column}: {st.Options.Count} value(s), used by {n} element(s)");
        }

        MessageBox.Show(this,
            (rules.Count == 0
                ? "No rules saved."
                : "Rules saved:\n\n" + string.Join("\n", summary)) +
            "\n\nAn element uses a rule by setting “Colour by column” in its " +
            "properties. A rule used by 0 elements will change nothing on the label.",
            "Colour rules", MessageBoxButton.OK, MessageBoxImage.Information);

        // Closes the dialog with a true result after the template has been updated.
        DialogResult = true;
    }
}
