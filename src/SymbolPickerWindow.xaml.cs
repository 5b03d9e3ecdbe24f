/*
 * Lets the user pick a symbol from one category of SymbolLibrary, narrowed by a search box, plus
 * an optional tint from a fixed set of swatches. Refresh rebuilds the list whenever the category
 * or search text changes, and it also decides whether tinting is offered. Confirming by OK,
 * double-click or a swatch click copies the list selection into Selected. The dialog then closes
 * with a result that is true only when a symbol was selected.
 */
using System.Windows;
using System.Windows.Media;
using Bratedex.LabelStudio.Services;
using SymbolDef = Bratedex.LabelStudio.Services.SymbolLibrary.Symbol;

namespace Bratedex.LabelStudio;

public partial class SymbolPickerWindow : Window
{
    /// <summary>The chosen symbol (null when cancelled).</summary>
    public SymbolDef? Selected { get; private set; }
    /// <summary>Chosen tint as "#RRGGBB", or null to keep the file's own colours.</summary>
    public string? TintHex { get; private set; } = "#000000";

    public SymbolPickerWindow(string? startCategory = null)
    {
        InitializeComponent();
        CategoryCombo.ItemsSource = SymbolLibrary.Categories;
        // An unknown or null start category falls back to the first one.
        CategoryCombo.SelectedItem = startCategory != null && SymbolLibrary.Categories.Contains(startCategory)
            ? startCategory : SymbolLibrary.Categories[0];

        SwatchList.ItemsSource = new[]
        {
            new Swatch("Black", "#000000", Brushes.Black),
            new Swatch("Warning red", "#D9202C", MakeBrush("#D9202C")),
            new Swatch("BRATEDEX navy", "#0D4FA0", MakeBrush("#0D4FA0")),
            new Swatch("BRATEDEX green", "#8DC63F", MakeBrush("#8DC63F")),
            new Swatch("Amber", "#E89B00", MakeBrush("#E89B00")),
            new Swatch("White (for dark labels)", "#FFFFFF", Brushes.White),
        };

        // Setting SelectedItem above raises Category_Changed before the window is loaded, where
        // the IsLoaded guard skips it, so the first fill happens here.
        Refresh();
    }

    private void Refresh()
    {
        var category = CategoryCombo.SelectedItem as string ?? SymbolLibrary.Categories[0];
        // GHS pictograms are coloured shapes — a single colour would ruin them.
        bool colourable = category != SymbolLibrary.GhsCategory;

        ColourRow.Visibility = colourable ? Visibility.Visible : Visibility.Collapsed;
        // A null tint keeps the pictogram's own colours; leaving that category resets the tint to
        // black, not to any swatch chosen before.
        if (!colourable) TintHex = null;
        else if (TintHex == null) { TintHex = "#000000"; }

        var query = SearchBox?.Text?.Trim() ?? "";
        var source = SymbolLibrary.All().Where(s => s.Category == category);
        // Matches name, summary or code, ignoring case; a blank or all-space query keeps the whole
        // category.
        if (query.Length > 0)
            source = source.Where(s => s.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                    || s.Summary.Contains(query, StringComparison.OrdinalIgnoreCase)
                                    || s.Code.Contains(query, StringComparison.OrdinalIgnoreCase));

        SymbolList.ItemsSource = source.ToList();
        if (SymbolList.Items.Count > 0) SymbolList.SelectedIndex = 0;
    }

    private static Brush MakeBrush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, so WPF can share it without tracking changes.
        b.Freeze();
        return b;
    }

    private void Swatch_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must carry the hex string; with no symbol selected, Ok_Click sets
        // DialogResult to false and the dialog closes as if cancelled.
        if (sender is System.Windows.Controls.Button b && b.Tag is string hex)
        {
            TintHex = hex;
            Ok_Click(sender, e);
        }
    }

    private void Category_Changed(object sender, RoutedEventArgs e) { if (IsLoaded) Refresh(); }
    private void Search_Changed(object sender, RoutedEventArgs e) { if (IsLoaded) Refresh(); }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Selected = SymbolList.SelectedItem as SymbolDef;
        DialogResult = Selected != null;
    }

    private void List_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Ok_Click(sender, e);

    private sealed record Swatch(string Name, string Hex, Brush Brush);
}
