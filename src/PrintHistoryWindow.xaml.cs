/*
 * Reads every print-history entry once in the constructor. Each filter change reruns Refresh,
 * which narrows the entries to one day when a date is picked and "all days" is off, sorts them
 * newest first, groups them by Day and writes the totals line. DayTotalConverter sums each group
 * for its header. OpenFile hands the log file to the shell.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio;

/// <summary>
/// Read-only view of the persistent print history: every job
/// grouped by day, filterable, with daily + filtered totals.
/// </summary>
public partial class PrintHistoryWindow : Window
{
    /// <summary>
    /// Stays false during InitializeComponent, so filter events raised while the controls set up do
    /// not call Refresh before _all is loaded.
    /// </summary>
    private bool _ready;
    private IReadOnlyList<PrintHistory.Entry> _all = Array.Empty<PrintHistory.Entry>();

    public PrintHistoryWindow()
    {
        InitializeComponent();
        _all = PrintHistory.ReadAll();
        _ready = true;
        Refresh();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Picking a specific day implies day-filtering, so un-check "all days"
        // (otherwise the UI would claim all days while filtering by one).
        if (sender == DayPicker && DayPicker.SelectedDate is not null)
            AllDaysCheck.IsChecked = false;
        Refresh();
    }

    private void Refresh()
    {
        // Day filtering applies only when the check box is not ticked (null counts as unticked)
        // and a date is picked; dates alone are compared, so a job at 23:59 belongs to that day.
        IEnumerable<PrintHistory.Entry> rows = AllDaysCheck.IsChecked != true && DayPicker.SelectedDate is { } day
            ? _all.Where(en => en.When.Date == day.Date)
            : _all;
        var list = rows.OrderByDescending(en => en.When).ToList();

        var view = new ListCollectionView(list);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(PrintHistory.Entry.Day)));
        HistoryList.ItemsSource = view;
        var total = list.Sum(en => en.Quantity);
        // Tells an empty history apart from an empty day; one job of one label reads "Total: 1
        // label across 1 job."
        TotalText.Text = list.Count == 0
            ? (_all.Count == 0 ? "Nothing printed yet — jobs will appear here as they are sent."
                               : "No jobs on the selected day.")
            : $"Total: {total:N0} label{(total == 1 ? "" : "s")} across {list.Count:N0} job{(list.Count == 1 ? "" : "s")}.";
    }

    //  Escape hatch to the underlying log file.
    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!File.Exists(PrintHistory.FilePath))
            {
                MessageBox.Show(this, "Nothing printed yet — the history file is created with the first job.",
                    "Print history", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // On .NET 8 UseShellExecute defaults to false, and it must be true to open a data file
            // with its associated program.
            Process.Start(new ProcessStartInfo(PrintHistory.FilePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not open the history file.\n\n" + ex.Message,
                "Print history", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

/// <summary>
/// Group headers are collection views, not items — Count/DataContext bindings
/// don't resolve, so the daily totals are computed here instead.
/// </summary>
public sealed class DayTotalConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// The converter holds no state, so one shared instance serves every binding.
    /// </summary>
    public static readonly DayTotalConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything that is not a sequence gives an empty header.
        if (value is not System.Collections.IEnumerable items) return "";
        long labels = 0;
        var jobs = 0;
        foreach (var item in items)
        {
            // Items that are not entries are skipped; labels is a long so large daily quantities
            // can be summed, e.g. jobs of 100 and 50 give "— 150 labels · 2 jobs".
            if (item is PrintHistory.Entry en) { labels += en.Quantity; jobs++; }
        }
        return $"— {labels:N0} label{(labels == 1 ? "" : "s")} · {jobs:N0} job{(jobs == 1 ? "" : "s")}";
    }

    /// <summary>
    /// One-way only: the header text is never converted back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
