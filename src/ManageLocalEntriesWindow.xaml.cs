/*
 * Lists shipped and local catalogue entries side by side and lets only local ones be deleted or
 * renamed. Reload reads both lists from MediaCatalogue, keeps the local list in _local and
 * rebuilds the rows. Delete and Rename each change _local or an item in it, write the whole list
 * back with SaveLocal, and then call Reload so the grid shows what was read back rather than the
 * in-memory change. Local rows wrap the very objects held in _local, so changing row.Media and
 * saving _local stores the rename.
 */
using System.Windows;
using System.Windows.Controls;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio;

/// <summary>
/// Simple area to correct the catalogue without re-importing everything:
/// lists every entry — shipped ones (marked, since those come from the
/// master die sheet at the next release) and editable local ones — lets a single
/// LOCAL entry be deleted or renamed. Same file-level edits Import-adjust already
/// does, just without re-reading the Excel master.
/// </summary>
public partial class ManageLocalEntriesWindow : Window
{
    /// <summary>
    /// Display-only wrapper: every text property is computed from Media whenever the binding reads
    /// it, so a rename shows up as soon as the rows are rebuilt.
    /// </summary>
    public sealed class Row
    {
        public required MediaDefinition Media { get; init; }
        public required bool IsLocal { get; init; }
        /// <summary>
        /// Set only on local rows whose outer and inner sizes match some shipped entry under
        /// SameDimensions; it changes SourceNote and nothing else.
        /// </summary>
        public bool Superseded { get; init; }
        public string SourceText => IsLocal ? "Local" : "Shipped";
        public string SourceNote => IsLocal && Superseded ? "Local — superseded" : SourceText;
        public string Description => string.IsNullOrWhiteSpace(Media.Description) ? "(no description)" : Media.Description;
        public string SizeText => $"{Media.WidthMm:0.#} × {Media.HeightMm:0.#}";
        /// <summary>
        /// MediaShape.None maps to single-cut and Custom to contour; every other inner shape counts
        /// as double-cut.
        /// </summary>
        public string KindText => Media.InnerShape switch
        {
            MediaShape.None => "Single-cut",
            MediaShape.Custom => "Contour inner",
            _ => "Double-cut"
        };
        public string LayoutText => Media.UpsAcrossCount > 1 ? $"{Media.UpsAcrossCount}-up across" : "—";
        public string GapText => Media.GapMm > 0 ? $"{Media.GapMm:0.###}" : "0";
    }

    /// <summary>
    /// The list that SaveLocal writes; Delete removes the selected row's Media from it, and Rename
    /// edits an item in it in place.
    /// </summary>
    private List<MediaDefinition> _local = [];

    public ManageLocalEntriesWindow()
    {
        InitializeComponent();
        Reload();
    }

    private void Reload()
    {
        _local = MediaCatalogue.LoadLocal();
        var shipped = MediaCatalogue.LoadShipped();
        var rows = shipped.Select(m => new Row { Media = m, IsLocal = false })
            .Concat(_local.Select(m => new Row { Media = m, IsLocal = true, Superseded = shipped.Any(s => SameDimensions(s, m)) }))
            .ToList();
        EntryList.ItemsSource = rows;
        // Rows hold every shipped entry plus every local one, so the difference is the shipped
        // count, e.g. 12 rows with 3 local gives "9 shipped · 3 local".
        StatusText.Text = $"{rows.Count - _local.Count} shipped · {_local.Count} local.";
    }

    private void Selection_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Uses the raw description, which may be empty, not the "(no description)" placeholder
        // shown in the grid.
        if (EntryList.SelectedItem is Row row)
            RenameBox.Text = row.Media.Description;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (EntryList.SelectedItem is not Row row)
        {
            StatusText.Text = "Select an entry to delete.";
            return;
        }
        if (!row.IsLocal)
        {
            MessageBox.Show(this, "Shipped entries come from the master die sheet and are corrected there — send the correction over and it ships in the next release. Only LOCAL entries can be deleted here.",
                "Manage catalogue entries", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(this, $"Delete “{row.Description}” ({row.SizeText} mm) from the local catalogue?",
                "Manage local entries", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        _local.Remove(row.Media);
        // SaveLocal returns error text on failure and null on success.
        var error = MediaCatalogue.SaveLocal(_local);
        if (error is not null)
            MessageBox.Show(this, "The local catalogue could not be written:\n\n" + error, "Manage local entries",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        Reload();
        // Set after Reload because Reload overwrites StatusText with the counts.
        if (error is null)
            StatusText.Text = $"Deleted “{row.Description}”. Restart Studio to update the MEDIA list.";
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (EntryList.SelectedItem is not Row row)
        {
            StatusText.Text = "Select an entry to rename.";
            return;
        }
        if (!row.IsLocal)
        {
            MessageBox.Show(this, "Shipped entries come from the master die sheet and are corrected there — send the correction over and it ships in the next release. Only LOCAL entries can be renamed here.",
                "Manage catalogue entries", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var name = RenameBox.Text.Trim();
        if (name.Length == 0)
        {
            StatusText.Text = "Enter the new description first.";
            return;
        }

        // Captured before the change, because row.Description reads Media.Description live and
        // would already show the new name.
        var old = row.Description;
        row.Media.Description = name;
        var error = MediaCatalogue.SaveLocal(_local);
        if (error is not null)
            MessageBox.Show(this, "The local catalogue could not be written:\n\n" + error, "Manage local entries",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        Reload();
        if (error is null)
            StatusText.Text = $"Renamed “{old}” to “{name}”. Restart Studio to update the MEDIA list.";
    }

    /// <summary>
    /// Each of the four outer and inner sizes must differ by at most 0.05 mm, e.g. 50.00 against
    /// 50.04 matches but 50.00 against 50.06 does not; shape, gap and ups across are not compared.
    /// </summary>
    internal static bool SameDimensions(MediaDefinition first, MediaDefinition second)
        => Math.Abs(first.WidthMm - second.WidthMm) <= 0.05
           && Math.Abs(first.HeightMm - second.HeightMm) <= 0.05
           && Math.Abs(first.InnerWidthMm - second.InnerWidthMm) <= 0.05
           && Math.Abs(first.InnerHeightMm - second.InnerHeightMm) <= 0.05;
}
