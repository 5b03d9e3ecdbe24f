/*
 * Keeps an ordered list of saved label designs, each with a typed quantity, and hands it to the
 * print service as one job or as one job per design. Add_Click loads the chosen files and only
 * accepts those as wide as the first row. Remove, Up and Down edit the same collection the list
 * view shows, and every change ends in RefreshTotals, which enables Print only when every row has
 * a valid quantity. Print_Click checks lengths for a single job, sends the run and closes on
 * success.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Printing;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio;

/// <summary>
/// The print queue: an ordered list of label designs, with how many of each to
/// print, sent to the printer in one go.
/// </summary>
public partial class PrintRunWindow : Window
{
    /// <summary>
    /// One queued design; it raises PropertyChanged for QtyText so the two-way bound quantity box
    /// and the row stay in step.
    /// </summary>
    public sealed class Row : System.ComponentModel.INotifyPropertyChanged
    {
        public required string Path { get; init; }
        public required LabelTemplate Template { get; init; }

        /// <summary>
        /// A blank template name falls back to the file name without extension, so "jar.bratedex"
        /// shows as "jar".
        /// </summary>
        public string Name => string.IsNullOrWhiteSpace(Template.Name)
            ? System.IO.Path.GetFileNameWithoutExtension(Path) : Template.Name;
        public string SizeText => $"{Template.Media.WidthMm:0.#} × {Template.Media.HeightMm:0.#}";
        public string MediaText => string.IsNullOrWhiteSpace(Template.Media.Description)
            ? "—" : Template.Media.Description;

        /// <summary>
        /// Kept as raw text so the user can type anything; Qty turns it into a number on each read.
        /// </summary>
        private string _qtyText = "100";
        public string QtyText { get => _qtyText; set { _qtyText = value; PropertyChanged?.Invoke(this, new(nameof(QtyText))); } }
        /// <summary>
        /// Anything that is not a whole number of at least 1 reads as 0: " 25 " gives 25, while
        /// "0", "-3", "abc" and values too large for an int all give 0.
        /// </summary>
        public int Qty => int.TryParse(QtyText.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n) && n >= 1 ? n : 0;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly ObservableCollection<Row> _rows = new();

    public PrintRunWindow()
    {
        InitializeComponent();
        // The list view shows this collection directly, so adding, removing or moving rows updates
        // it with no further refresh.
        RunList.ItemsSource = _rows;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "BRATEDEX label|*.bratedex", Title = "Add labels to the run", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;

        var rejected = new List<string>();
        // Each file is checked on its own; one that fails to load or is the wrong width is noted
        // and skipped, and the rest are still added.
        foreach (var path in dialog.FileNames)
        {
            LabelTemplate template;
            try { template = TemplateSerializer.Load(path); }
            catch { rejected.Add(Path.GetFileName(path) + " — could not be opened"); continue; }

            // A run prints one roll: every design on it is the same width, cut
            // to its own length.
            if (_rows.Count > 0 && Math.Abs(template.Media.WidthMm - _rows[0].Template.Media.WidthMm) > 0.05)
            {
                // Widths are compared with the first row only, within 0.05 mm; once every row is
                // removed, the next file sets a new width.
                rejected.Add($"{Path.GetFileName(path)} — {template.Media.WidthMm:0.#} mm wide, run is {_rows[0].Template.Media.WidthMm:0.#} mm");
                continue;
            }

            _rows.Add(new Row { Path = path, Template = template });
        }

        // All rejections are shown together in one message after the loop, not one prompt per
        // file.
        if (rejected.Count > 0)
            System.Windows.MessageBox.Show(this, "Not added:\n\n" + string.Join("\n", rejected.Select(s => "  • " + s)),
                "Print run", MessageBoxButton.OK, MessageBoxImage.Information);

        RefreshTotals();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (RunList.SelectedItem is Row row) _rows.Remove(row);
        RefreshTotals();
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => Move(+1);

    private void Move(int delta)
    {
        if (RunList.SelectedItem is not Row row) return;
        var index = _rows.IndexOf(row);
        var destination = index + delta;
        // Also stops the top row moving up and the bottom row moving down.
        if (index < 0 || destination < 0 || destination >= _rows.Count) return;
        _rows.Move(index, destination);
        // Reselects the moved row so repeated Up or Down clicks keep moving the same design.
        RunList.SelectedItem = row;
    }

    /// <summary>
    /// Runs on every keystroke in any quantity box, so the total and the Print button follow the
    /// typing.
    /// </summary>
    private void Qty_Changed(object sender, RoutedEventArgs e) => RefreshTotals();

    private void RefreshTotals()
    {
        // Rows with an invalid quantity add 0 here, so the total counts valid entries only.
        var labels = _rows.Sum(r => r.Qty);
        TotalText.Text = _rows.Count == 0 ? "" : $"{_rows.Count} label{(_rows.Count == 1 ? "" : "s")} · {labels:N0} to print";
        // One row with quantity 0 is enough to disable Print, so PrintRun never receives an item
        // with a quantity below 1.
        PrintButton.IsEnabled = _rows.Count > 0 && _rows.All(r => r.Qty >= 1);
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var items = _rows.Select(r => new PrintService.RunItem(r.Template, r.Path, r.Qty)).ToList();

        // With a single row there is only one length, so the check is skipped.
        if (SingleJobCheck.IsChecked == true && _rows.Count > 1)
        {
            // A head cannot change page size mid-job; every design has to share
            // one length to go as a single job.
            var length = _rows[0].Template.Media.HeightMm;
            // Lengths are compared with the first row within 0.05 mm; for example, with 40 mm
            // first, a 40.03 mm design passes and a 40.1 mm design is listed.
            var odd = _rows.Skip(1).Where(r => Math.Abs(r.Template.Media.HeightMm - length) > 0.05).ToList();
            if (odd.Count > 0)
            {
                System.Windows.MessageBox.Show(this,
                    $"A single job prints at one page size, so every design in the run must be {length:0.###} mm long.\n\n" +
                    "These differ:\n" + string.Join("\n", odd.Select(r => $"  • {r.Name} — {r.Template.Media.HeightMm:0.###} mm")) +
                    "\n\nEither remove them, or untick “Print as a single job” to send each design as its own job — the printer may then cut between designs.",
                    "Print run", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // If the print service returns false, the window stays open with the run unchanged.
        if (!PrintService.PrintRun(items, SingleJobCheck.IsChecked == true)) return;

        System.Windows.MessageBox.Show(this,
            $"Run sent: {items.Count} label design{(items.Count == 1 ? "" : "s")}, {items.Sum(i => i.Quantity):N0} labels in total.\n\n" +
            "Serial counters have been saved back into each label file.",
            "Print run", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }
}
