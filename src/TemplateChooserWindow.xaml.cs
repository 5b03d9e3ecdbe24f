/*
 * Builds a grouped list of label templates from two places: stock files in a Templates folder
 * beside the program, described by an optional library.json manifest, and the user's own files
 * under Documents, which are read directly. All of this happens in the constructor, which sorts
 * the items into catalogue order and hands them to a view grouped by category. Selecting an entry
 * renders a preview with its linked data or with sample text, and opening it resolves the entry's
 * File into ChosenPath. Stock entries store a bare file name and user entries a full path, and
 * every path lookup relies on that difference.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio;

public partial class TemplateChooserWindow : Window
{
    /// <summary>
    /// One row of the list, grouped on Category; File is a bare name for stock templates, a full
    /// path for the user's, and empty for the placeholder row.
    /// </summary>
    public sealed class Item
    {
        public required string File { get; init; }
        public required string Title { get; init; }
        public required string Category { get; init; }
        public string Die { get; init; } = "";
        public string Description { get; init; } = "";
    }

    private readonly string _folder;

    /// <summary>The user's own-templates folder. Under Documents, so it survives re-installs.</summary>
    private readonly string _myFolder;
    /// <summary>
    /// True when no user template was found, in which case a placeholder row stands in for the
    /// group.
    /// </summary>
    private bool _myTemplatesEmpty;

    /// <summary>Full path of the chosen .bratedex (null when the user cancelled).</summary>
    public string? ChosenPath { get; private set; }

    public TemplateChooserWindow()
    {
        InitializeComponent();
        _folder = Path.Combine(AppContext.BaseDirectory, "Templates");
        _myFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "QuateTo", "Templates");

        var items = new List<Item>();

        // Index the manifest — it carries the staff descriptions.
        var manifest = new Dictionary<string, ManifestRow>(StringComparer.OrdinalIgnoreCase);
        // Manifest rows are matched to files by file name, ignoring case, and a later row with the
        // same name overrides an earlier one. JSON keys must match ManifestRow's property names
        // exactly, because System.Text.Json is case-sensitive by default. Any exception is
        // swallowed, so unmatched files are read directly instead.
        try
        {
            string mpath = Path.Combine(_folder, "library.json");
            if (File.Exists(mpath))
            {
                var rows = JsonSerializer.Deserialize<List<ManifestRow>>(File.ReadAllText(mpath)) ?? new();
                foreach (var r in rows) manifest[r.File] = r;
            }
        }
        catch { /* no manifest — fall back to file names */ }

        if (Directory.Exists(_folder))
        {
            // Sorted by path only for a stable scan; the final order is set by the sort further
            // down.
            foreach (string path in Directory.GetFiles(_folder, "*.bratedex").OrderBy(p => p))
            {
                string file = Path.GetFileName(path);
                if (manifest.TryGetValue(file, out var row))
                {
                    items.Add(new Item
                    {
                        File = file, Title = row.Title, Category = row.Category,
                        Die = row.Die, Description = row.Description,
                    });
                }
                else
                {
                    // Not in the manifest (e.g. added by hand) — read what we can from the file.
                    string title = Path.GetFileNameWithoutExtension(path).Replace('_', ' ');
                    string notes = "", die = "";
                    // A file that cannot be loaded keeps its file name, with underscores turned
                    // into spaces, as its title, and its notes and die stay empty.
                    try
                    {
                        var t = TemplateSerializer.Load(path);
                        if (!string.IsNullOrWhiteSpace(t.Name)) title = t.Name;
                        notes = t.Notes ?? "";
                        die = t.Media.Description;
                    }
                    catch { }
                    items.Add(new Item { File = file, Title = title, Category = "Uncategorised", Die = die, Description = notes });
                }
            }
        }

        // The user's own designs — see _myFolder above. Scanned by reading each file, the
        // same route the uncategorised stock templates take, so there is no second register
        // of what is on disk to drift out of sync with it.
        if (Directory.Exists(_myFolder))
        {
            foreach (string path in Directory.GetFiles(_myFolder, "*.bratedex").OrderBy(p => p))
            {
                string title = Path.GetFileNameWithoutExtension(path).Replace('_', ' ');
                string notes = "", die = "";
                try
                {
                    var t = TemplateSerializer.Load(path);
                    if (!string.IsNullOrWhiteSpace(t.Name)) title = t.Name;
                    notes = t.Notes ?? "";
                    die = t.Media.Description;
                }
                catch { }
                // Unlike stock entries, File holds the full path here, which Open_Click and
                // RenderPreview use unchanged because they test for a rooted path or combine with
                // one.
                items.Add(new Item { File = path, Title = title, Category = "My templates", Die = die, Description = notes });
            }
        }

        // Until one is saved there is nothing for grouping to group, and an empty list would
        // read as a fault rather than as the feature waiting to be used.
        _myTemplatesEmpty = !items.Any(i => i.Category == "My templates");
        if (_myTemplatesEmpty)
            items.Add(new Item { File = "", Title = "Nothing here yet", Category = "My templates", Die = "",
                Description = "Design a label, then File \u2192 Save as my template. It appears here, with its data file beside it." });

        // Catalogue order for the stock designs; "My templates" sorts after all of them,
        // and anything a later season adds that is not in this list still lands in place.
        var categoryOrder = new[] { "Badges & Events", "Product & Food", "Retail",
                                    "Chemical", "Despatch & Logistics", "Asset", "Wristbands", "Showcase" };
        // Example ranks: "Retail" is 2, "My templates" is int.MaxValue, and an unlisted one such
        // as "Uncategorised" gets -1. The sort maps -1 to 8, so unlisted categories follow the
        // listed ones, precede the user's, and among themselves fall back to alphabetical order.
        int RankOf(string c) => string.Equals(c, "My templates", StringComparison.OrdinalIgnoreCase)
            ? int.MaxValue
            : Array.FindIndex(categoryOrder, k => string.Equals(k, c, StringComparison.OrdinalIgnoreCase));

        // Ordered within each category by title, not file name — "Prod \u2014 QR Copy" and
        // "Prod \u2014 QR" were sitting apart purely on whether the clone's underscore sorted
        // before or after the dash. The title is the name staff see, so that is the order
        // they read them in.
        items = items.OrderBy(it => { int r = RankOf(it.Category); return r < 0 ? categoryOrder.Length : r; })
                     .ThenBy(it => it.Category, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(it => it.Title, StringComparer.OrdinalIgnoreCase)
                     .ToList();

        // With no sort descriptions on the view, groups appear in the order of their first item,
        // which is why the list is sorted beforehand.
        var view = new ListCollectionView(items);
        view.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
        TemplateList.ItemsSource = view;

        // The placeholder row is the only item when neither folder holds a template.
        if (_myTemplatesEmpty && items.Count == 1)
            StatusText.Text = "No templates found — the Templates folder beside the program is empty.";
        else if (_myTemplatesEmpty)
            StatusText.Text = "Your own templates appear under “My templates” — save one with File → Save as my template, or drop a .bratedex into " + _myFolder;
    }

    /// <summary>
    /// Re-rendering on resize keeps the preview fitted to its host.
    /// </summary>
    private void PreviewHost_SizeChanged(object sender, SizeChangedEventArgs e) => RenderPreview();

    private void TemplateList_SelectionChanged(object sender, RoutedEventArgs e)
    {
        // The placeholder row is an Item too, so Open is enabled for it; Open_Click then ignores
        // it.
        OpenButton.IsEnabled = TemplateList.SelectedItem is Item;
        RenderPreview();
    }

    private void RenderPreview()
    {
        // Cleared first, so a failed load below leaves no stale preview or description.
        PreviewImage.Source = null;
        DescriptionText.Text = "";
        if (TemplateList.SelectedItem is not Item item) return;

        DescriptionText.Text = item.Description;
        try
        {
            // For user entries File is rooted, so Path.Combine returns it unchanged. The
            // placeholder's empty File yields the folder itself. Any exception from loading or
            // rendering leaves the preview blank.
            var t = TemplateSerializer.Load(Path.Combine(_folder, item.File));

            // Fill it with its own linked data when that can be found; fall back to the
            // designer's sample text otherwise.
            DataSource? data = null;
            try
            {
                string? link = t.DataFilePath;
                if (!string.IsNullOrWhiteSpace(link))
                {
                    // A relative link is cut to its file name and looked for beside the template,
                    // in the stock or the user's folder; a failure here only loses the data, not
                    // the preview.
                    string candidate = Path.IsPathRooted(link) ? link : Path.Combine(Path.GetDirectoryName(Path.Combine(_folder, item.File))!, Path.GetFileName(link));
                    if (File.Exists(candidate)) data = DataSource.Load(candidate, t.DataSheetName);
                }
            }
            catch { }

            // Uses row 0 of the data when it loaded; otherwise the index is -1 and SampleFallback
            // makes fields show sample text.
            var ctx = new MergeContext
            {
                Data = data,
                RowIndex = data != null ? 0 : -1,
                Counter = t.CounterStart,
                CounterPadding = t.CounterPadding,
                SampleFallback = true,
            };

            // Subtracts 18 for margins; before layout the host measures 0, giving -18, so the 360
            // by 280 default is used instead.
            double w = PreviewHost.ActualWidth - 18, h = PreviewHost.ActualHeight - 18;
            if (w < 60 || h < 60) { w = 360; h = 280; }

            PreviewImage.Source = TemplatePreviewRenderer.Render(t, w, h, withGuides: false, ctx: ctx);
        }
        catch
        {
            // A bad template still gets listed, just without a preview.
        }
    }

    private void TemplateList_DoubleClick(object sender, RoutedEventArgs e)
    {
        // Double-click obeys the same enabled state as the Open button.
        if (OpenButton.IsEnabled) Open_Click(sender, e);
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (TemplateList.SelectedItem is not Item item) return;
        // An empty file is the placeholder row shown while “My templates” has nothing in
        // it yet — there is no template to open, and resolving "" against the Templates
        // folder would hand back that folder itself.
        if (string.IsNullOrEmpty(item.File)) return;
        // Stock entries are joined to the Templates folder; user entries already hold a full path.
        ChosenPath = Path.IsPathRooted(item.File) ? item.File : Path.Combine(_folder, item.File);
        DialogResult = true;
    }

    /// <summary>
    /// Shape of one library.json row; settable properties with empty defaults let System.Text.Json
    /// fill it, and missing keys stay empty.
    /// </summary>
    private sealed class ManifestRow
    {
        public string File { get; set; } = "";
        public string Title { get; set; } = "";
        public string Category { get; set; } = "";
        public string Die { get; set; } = "";
        public string Description { get; set; } = "";
    }
}
