/*
 * Holds the editing state behind the main window: the label template and selected element, zoom,
 * copy count, snapping, undo flags, the file path with its dirty flag, and an imported data source
 * with a preview row. Setters go through Set and also raise change notices for the text derived
 * from them, such as the title, subtitle and data status, so bindings refresh whenever an input
 * changes. The media list offered to the UI is a filtered view of a catalogue loaded once, and
 * RefreshEditionPresentation rebuilds it together with the title.
 */
using System.Collections.ObjectModel;
using System.IO;
using Bratedex.LabelStudio.Licensing;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio;

public class MainViewModel : ObservableObject
{
    LabelTemplate _template = new();
    LabelElement? _selectedElement;
    string? _currentFilePath;
    bool _isDirty, _canUndo, _canRedo;
    double _zoom = 2.0;
    int _copies = 1;
    bool _snapEnabled = true;
    DataSource? _data;
    int _previewRow;
    /// <summary>
    /// Every medium loaded at construction. It is never changed afterwards, so the filter can be
    /// run against it again at any time.
    /// </summary>
    readonly List<MediaDefinition> _fullCatalogue;

    public MainViewModel()
    {
        _fullCatalogue = MediaCatalogue.Load().ToList();
        // Catalogue must exist before the filter runs, since the filter clears and refills it. If
        // nothing is offered, the template keeps the Media it was created with; otherwise it takes
        // a Clone of the first offered entry rather than the entry itself.
        Catalogue = new ObservableCollection<MediaDefinition>();
        ApplyEditionMediaFilter();
        if (Catalogue.Count > 0)
            Template.Media = Catalogue[0].Clone();
    }

    /// <summary>
    /// Limits the selectable media to what the current edition drives. The full catalogue is kept;
    /// media the licence does not cover are only left out of the list that is offered.
    /// </summary>
    void ApplyEditionMediaFilter()
    {
        bool allFeatures = StudioLicense.Current.AllPrinterFeatures;
        // Clearing first makes repeated calls rebuild the list instead of appending duplicates.
        Catalogue.Clear();
        foreach (var media in _fullCatalogue)
        {
            // A null LabelType counts as empty and is always kept. The match ignores case, so
            // "sheet" is hidden as well as "Sheet".
            if (!allFeatures && NonColorWorksLabelTypes.Contains(media.LabelType ?? ""))
                continue;                                  // hidden, not deleted
            Catalogue.Add(media);
        }
    }

    /// <summary>Media families only one family of printer can print — hidden when the edition does
    /// not cover all printer features.</summary>
    static readonly HashSet<string> NonColorWorksLabelTypes = new(StringComparer.OrdinalIgnoreCase) { "Sheet" };

    public ObservableCollection<MediaDefinition> Catalogue { get; }

    public LabelTemplate Template
    {
        get => _template;
        // Replacing the template drops the selection, so no element of the previous template stays
        // selected.
        set { if (Set(ref _template, value)) SelectedElement = null; }
    }

    public LabelElement? SelectedElement
    {
        get => _selectedElement;
        set => Set(ref _selectedElement, value);
    }

    /// <summary>
    /// Installed font family names. The UI binds to this rather than to the system font list directly,
    /// so that <see cref="RefreshFonts"/> can announce a new list.
    /// </summary>
    public string[] FontFamilyNames => FontService.AllFamilyNames();

    /// <summary>Tells the UI to read the font list again.</summary>
    public void RefreshFonts()
    {
        Raise(nameof(FontFamilyNames));
    }

    public bool SnapEnabled { get => _snapEnabled; set => Set(ref _snapEnabled, value); }
    /// <summary>
    /// The value is clamped before it is stored: 10 becomes 8.0 and 0.1 becomes 0.25.
    /// </summary>
    public double Zoom      { get => _zoom;        set => Set(ref _zoom, Math.Clamp(value, 0.25, 8.0)); }

    public string? CurrentFilePath
    {
        get => _currentFilePath;
        // WindowTitle and DocumentSubtitle are computed from this value and IsDirty, so both are
        // announced whenever either one changes.
        set { if (Set(ref _currentFilePath, value)) { Raise(nameof(WindowTitle)); Raise(nameof(DocumentSubtitle)); } }
    }

    public bool IsDirty
    {
        get => _isDirty;
        set { if (Set(ref _isDirty, value)) { Raise(nameof(WindowTitle)); Raise(nameof(DocumentSubtitle)); } }
    }
    public bool CanUndo { get => _canUndo; set => Set(ref _canUndo, value); }
    public bool CanRedo { get => _canRedo; set => Set(ref _canRedo, value); }
    /// <summary>
    /// A value of 0 is stored as 1, and 1500 is stored as 999.
    /// </summary>
    public int Copies   { get => _copies;  set => Set(ref _copies, Math.Clamp(value, 1, 999)); }

    public DataSource? Data
    {
        get => _data;
        set
        {
            // An unchanged source returns early and keeps the current preview row. A new source,
            // or null, resets to the first row and announces every property derived from Data.
            if (!Set(ref _data, value)) return;
            _previewRow = 0;
            Raise(nameof(PreviewRowDisplay));
            Raise(nameof(DataColumns));
            Raise(nameof(DataStatus));
            Raise(nameof(RowCountText));
            Raise(nameof(HasData));
        }
    }

    public bool HasData => Data is not null;

    public string[] DataColumns => Data?.Columns ?? Array.Empty<string>();
    public string DataStatus    => Data is null ? "" :
        $"{Data.DisplayName}{(Data.SheetName is null ? "" : $" [{Data.SheetName}]")} — " +
        $"{Data.Rows.Count} row{(Data.Rows.Count == 1 ? "" : "s")}";
    public string RowCountText  => Data is null ? "" : $"of {Data.Rows.Count}";

    /// <summary>1‑based for the UI.</summary>
    public int PreviewRowDisplay
    {
        get => _previewRow + 1;
        set
        {
            // Maps the 1-based value to a 0-based index within the rows: with 5 rows, 7 gives
            // index 4 and 0 gives index 0. With no data or no rows the upper bound is still 1, so
            // the index is always 0.
            var idx = Math.Clamp(value, 1, Math.Max(1, Data?.Rows.Count ?? 1)) - 1;
            Set(ref _previewRow, idx);
        }
    }

    /// <summary>
    /// This is the 0-based counterpart of PreviewRowDisplay, for code that reads rows.
    /// </summary>
    public int PreviewRowIndex => _previewRow;

    public string WindowTitle
    {
        get
        {
            var title = "BRATEDEX® Label Studio";

            // Say plainly which edition is running, so that it is visible whether a problem lies in
            // the application or in what the licence is allowed to drive.
            var edition = StudioLicense.Current.Status;
            // The edition suffix appears only for editions without all printer features, and the
            // customer name only in the Licensed state. An open file then adds its file name after
            // a dash, and a trailing asterisk when there are unsaved changes.
            if (!edition.AllPrinterFeatures)
                title += $" ({Licensing.Editions.DisplayName(edition.Edition)} Edition)";

            if (edition.State == Licensing.LicenseState.Licensed && !string.IsNullOrWhiteSpace(edition.Customer))
                title += $" · {edition.Customer}";

            if (!string.IsNullOrEmpty(CurrentFilePath))
                title += $" — {Path.GetFileName(CurrentFilePath)}";
            if (IsDirty) title += " *";
            return title;
        }
    }

    public string DocumentSubtitle
    {
        get
        {
            // A new document reads Untitled, or Untitled * once it has been edited.
            var name = string.IsNullOrEmpty(CurrentFilePath)
                ? "Untitled"
                : Path.GetFileName(CurrentFilePath);
            return IsDirty ? $"{name} *" : name;
        }
    }

    /// <summary>
    /// Refreshes what is derived from the licence: the window title and the media list. This is how a
    /// licence applied during a session takes effect without a restart.
    /// </summary>
    public void RefreshEditionPresentation()
    {
        // DocumentSubtitle is not raised here because it does not depend on the licence.
        Raise(nameof(WindowTitle));
        ApplyEditionMediaFilter();
    }
}
