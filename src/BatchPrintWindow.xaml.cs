/*
 * Collects a batch print request, either a 1-based row range or a set of ticked rows, plus copies
 * per label. On Print it writes that request into the public properties and closes with
 * DialogResult true. The constructor fills the range boxes, builds one RowItem per data row for
 * the picker, and hooks every input's TextChanged to UpdateTotals. UpdateTotals checks the input
 * through TryReadRange or TryReadPick and shows the label total and counter span. Ticking a row
 * reaches UpdateTotals through RowItem.TickChanged, and CounterForRow repeats the counter
 * arithmetic for one row so a preview shows that row's counter value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Bratedex.LabelStudio.Licensing;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio;

public partial class BatchPrintWindow
{
    readonly int _rowCount;
    readonly bool _usesCounter;
    readonly LabelTemplate _template;
    readonly DataSource _data;
    /// <summary>
    /// Zero-based row indices ticked when the picker is built; matched with Contains, so duplicates
    /// or out-of-range values have no effect.
    /// </summary>
    readonly IReadOnlyList<int>? _preTicked;
    /// <summary>
    /// The full list of rows in data order, kept even while a search shows a filtered list, so
    /// totals and clearing always see every row.
    /// </summary>
    readonly List<RowItem> _rows = [];

    /// <summary>
    /// The Ticked setter raises PropertyChanged and then TickChanged on every assignment, even when
    /// the value does not change.
    /// </summary>
    public sealed class RowItem : INotifyPropertyChanged
    {
        public int RowNumber { get; init; }
        public IReadOnlyList<string> Cells { get; init; } = Array.Empty<string>();
        public string SearchText { get; init; } = "";
        public Action? TickChanged;

        bool _ticked;
        public bool Ticked
        {
            get => _ticked;
            set { _ticked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Ticked))); TickChanged?.Invoke(); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// InitializeComponent must run before any control is touched; _rowCount and _usesCounter are
    /// set first because the handlers it can fire read them.
    /// </summary>
    public BatchPrintWindow(LabelTemplate template, DataSource data, IReadOnlyList<int>? preTicked = null)
    {
        _template = template;
        _data = data;
        _preTicked = preTicked;
        _rowCount = data.Rows.Count;
        _usesCounter = MergeContext.UsesCounter(template);
        InitializeComponent();
        InfoText.Text = $"{data.DisplayName} — {_rowCount} rows loaded.";
        FromBox.Text = "1";
        ToBox.Text = _rowCount.ToString();
        CopiesBox.Text = "1";
        BuildPicker(data);

        // The spot-pass option appears only for templates with a non-Standard layer when the
        // licence allows it; otherwise it stays collapsed and unchecked, so BuildPasses returns
        // null.
        if (template.Elements.Any(el => el.Layer != LayerType.Standard) && StudioLicense.Current.AllPrinterFeatures)
        {
            SpotPassCheck.Visibility = Visibility.Visible;
            SpotPassCheck.IsChecked = true;
        }

        // Handlers are attached after the initial texts are set, so filling the boxes does not
        // recalculate; the single UpdateTotals call below shows the first totals.
        FromBox.TextChanged += OnRangeChanged;
        ToBox.TextChanged += OnRangeChanged;
        CopiesBox.TextChanged += OnRangeChanged;
        PickCopiesBox.TextChanged += OnRangeChanged;
        UpdateTotals();
    }

    /// <summary>
    /// FromRow and ToRow are 0-based and inclusive, and they are set only in range mode.
    /// </summary>
    public int FromRow { get; private set; }
    public int ToRow { get; private set; }
    public int CopiesPerLabel { get; private set; } = 1;
    /// <summary>
    /// In pick mode, the ticked 0-based indices in data order; null in range mode.
    /// </summary>
    public IReadOnlyList<int>? SelectedRows { get; private set; }

    /// <summary>Spot passes (Standard then SpotWhite/SpotClear in that order) when the checkbox is on and the template carries the matching layers; null = one normal pass.</summary>
    public IReadOnlyList<LayerType?>? Passes { get; private set; }

    void BuildPicker(DataSource data)
    {
        // The preview shows at most five columns; a row shorter than that is padded with empty
        // cells.
        var columns = Math.Min(5, data.Columns.Length);
        var cells = data.Rows.Select((row, i) => new
        {
            Row = row, Index = i,
            Preview = Enumerable.Range(0, columns).Select(c => c < row.Length ? row[c] ?? "" : "").ToList(),
            Search = string.Join(" \u001f ", row.Select(v => v ?? "")).ToLowerInvariant()
        });
        foreach (var c in cells)
        {
            var item = new RowItem
            {
                RowNumber = c.Index + 1,
                Cells = c.Preview,
                SearchText = c.Search,
                TickChanged = UpdateTotals,
                Ticked = _preTicked?.Contains(c.Index) == true
            };
            _rows.Add(item);
        }

        // Tick checkbox column + # + the preview columns.
        var tickColumn = new GridViewColumn
        {
            Header = "✓",
            Width = 34,
            CellTemplate = BuildTickTemplate()
        };
        RowGrid.Columns.Add(tickColumn);
        RowGrid.Columns.Add(new GridViewColumn
        {
            Header = "#", Width = 44,
            DisplayMemberBinding = new System.Windows.Data.Binding(nameof(RowItem.RowNumber))
        });
        for (var col = 0; col < columns; col++)
        {
            RowGrid.Columns.Add(new GridViewColumn
            {
                Header = data.Columns[col],
                Width = double.NaN,
                DisplayMemberBinding = new System.Windows.Data.Binding($"Cells[{col}]")
            });
        }
        RowList.ItemsSource = _rows;
    }

    static DataTemplate BuildTickTemplate()
    {
        var factory = new FrameworkElementFactory(typeof(CheckBox));
        // TwoWay binding with the PropertyChanged trigger makes a click on the checkbox set Ticked
        // at once, which refreshes the totals.
        factory.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
            new System.Windows.Data.Binding(nameof(RowItem.Ticked))
                { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        factory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        return new DataTemplate { VisualTree = factory };
    }

    void Mode_Changed(object sender, RoutedEventArgs e)
    {
        if (RangePanel == null || PickPanel == null) return;
        var pick = PickRadio.IsChecked == true;
        RangePanel.Visibility = pick ? Visibility.Collapsed : Visibility.Visible;
        PickPanel.Visibility = pick ? Visibility.Visible : Visibility.Collapsed;
        PickCopiesPanel.Visibility = pick ? Visibility.Visible : Visibility.Collapsed;
        UpdateTotals();
    }

    void Search_Changed(object sender, TextChangedEventArgs e)
    {
        var needle = (SearchBox.Text ?? "").Trim().ToLowerInvariant();
        // A filtered view is a new list of the same RowItem objects, so ticks made in it change
        // _rows as well.
        RowList.ItemsSource = needle.Length == 0 ? _rows : _rows.Where(r => r.SearchText.Contains(needle)).ToList();
    }
    void SelectShown_Click(object sender, RoutedEventArgs e)
    { foreach (RowItem r in RowList.ItemsSource) r.Ticked = true; }
    /// <summary>
    /// Clears ticks on every row, including rows hidden by the search.
    /// </summary>
    void ClearTicks_Click(object sender, RoutedEventArgs e)
    { foreach (var r in _rows) r.Ticked = false; }

    void RowList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => PreviewRowButton.IsEnabled = RowList.SelectedItem is RowItem;
    void RowList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => PreviewSelected();
    void PreviewRow_Click(object sender, RoutedEventArgs e) => PreviewSelected();

    void PreviewSelected()
    {
        if (RowList.SelectedItem is not RowItem item) return;
        var row = item.RowNumber - 1;
        var context = new MergeContext { Data = _data, RowIndex = row, Counter = CounterForRow(row), CounterPadding = _template.CounterPadding };
        new PreviewWindow(_template, 1, context) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The counter value the row would get in the current job, or CounterStart if the input is
    /// invalid or the row is not part of the job. Example: start 100, step 5, range 3 to 10 with 2
    /// copies, and row index 4, gives 100 + 5 × (4 − 2) × 2 = 120.
    /// </summary>
    long CounterForRow(int row)
    {
        var start = _template.CounterStart;
        var step = _template.CounterStep;
        if (PickRadio.IsChecked == true && TryReadPick(out var picked, out var pickCopies))
        {
            var position = picked.IndexOf(row);
            // Position counts ticked rows in data order, so a row that is not ticked previews with
            // the start value.
            return position >= 0 ? start + (long)step * position * pickCopies : start;
        }
        if (RangeRadio.IsChecked == true && TryReadRange(out var from, out var to, out var copies) && row >= from - 1 && row <= to - 1)
            return start + (long)step * (row - (from - 1)) * copies;
        return start;
    }

    void OnRangeChanged(object sender, TextChangedEventArgs e) => UpdateTotals();

    bool TryReadRange(out int from, out int to, out int copies)
    {
        from = to = copies = 0;
        // From and to are 1-based; with zero loaded rows no range passes, because from must be at
        // least 1 and to at most 0.
        return int.TryParse(FromBox.Text, out from) && int.TryParse(ToBox.Text, out to)
            && int.TryParse(CopiesBox.Text, out copies)
            && from >= 1 && to <= _rowCount && from <= to && copies >= 1 && copies <= 999;
    }

    bool TryReadPick(out List<int> rows, out int copies)
    {
        // Rows come out in data order, not in the order they were ticked.
        rows = _rows.Where(r => r.Ticked).Select(r => r.RowNumber - 1).ToList();
        return int.TryParse(PickCopiesBox.Text, out copies) && copies >= 1 && copies <= 999 && rows.Count > 0;
    }

    void UpdateTotals()
    {
        if (TotalText == null) return;
        long total;
        if (PickRadio is { IsChecked: true })
        {
            var ticked = _rows.Count(r => r.Ticked);
            PickedText.Text = $"{ticked} of {_rowCount} rows ticked.";
            if (!TryReadPick(out var picked, out var copies))
            {
                TotalText.Text = ticked == 0 ? "Tick the rows to print (use Search to find them quickly)." : "Enter 1–999 copies per label.";
                CounterText.Text = "";
                return;
            }
            // The product is taken as a long, so large row counts multiplied by 999 copies cannot
            // overflow int.
            total = (long)picked.Count * copies;
        }
        else
        {
            if (!TryReadRange(out var from, out var to, out var copies))
            {
                TotalText.Text = $"Enter rows between 1 and {_rowCount} (from ≤ to) and 1–999 copies.";
                CounterText.Text = "";
                return;
            }
            total = (long)(to - from + 1) * copies;
        }
        TotalText.Text = $"Total: {total} label{(total == 1 ? "" : "s")}.";
        // The last value is start + step × (total − 1); for example, start 1 and step 1 with 12
        // labels give 1 → 12.
        CounterText.Text = _usesCounter
            ? $"{{Counter}} will run {_template.CounterStart} → {_template.CounterStart + _template.CounterStep * (total - 1)} and the template's counter will advance."
            : "";
    }

    /// <summary>
    /// Standard always comes first, then SpotWhite and SpotClear if present; if only Standard
    /// remains, null is returned so a single normal pass is used.
    /// </summary>
    IReadOnlyList<LayerType?>? BuildPasses()
    {
        if (SpotPassCheck.IsChecked != true) return null;
        var passes = new List<LayerType?> { LayerType.Standard };
        if (_template.Elements.Any(el => el.Layer == LayerType.SpotWhite)) passes.Add(LayerType.SpotWhite);
        if (_template.Elements.Any(el => el.Layer == LayerType.SpotClear)) passes.Add(LayerType.SpotClear);
        return passes.Count > 1 ? passes : null;
    }

    void Print_Click(object sender, RoutedEventArgs e)
    {
        if (PickRadio.IsChecked == true)
        {
            // Invalid input only refreshes the message and keeps the dialog open.
            if (!TryReadPick(out var picked, out var copies)) { UpdateTotals(); return; }
            SelectedRows = picked;
            CopiesPerLabel = copies;
        }
        else
        {
            if (!TryReadRange(out var from, out var to, out var copies)) { UpdateTotals(); return; }
            // Converts to 0-based for the caller; in pick mode FromRow and ToRow keep their
            // earlier values, so callers must check SelectedRows first.
            FromRow = from - 1;
            ToRow = to - 1;
            SelectedRows = null;
            CopiesPerLabel = copies;
        }
        Passes = BuildPasses();
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }
}
