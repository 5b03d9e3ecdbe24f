/*
 * The designer window's core: the start (recovery snapshot, welcome window), the file commands
 * (new, open, recent, save, save as, save as my template, choose template), the title and undo
 * state kept in MainViewModel, the canvas that draws the template at the zoom with its die lines,
 * the media panel, the licence banner, the view settings and the typed value written before a
 * menu item, command or close acts. The element editing lives in
 * MainWindow.Elements.cs and the data, print, export and tool commands in MainWindow.Commands.cs;
 * both work through the members here: _vm, _undo, Redraw, ScreenPerMm and the canvas elements
 * LabelCanvas, LabelImage and DieOverlay.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Bratedex.LabelStudio.Licensing;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Rendering;
using Bratedex.LabelStudio.Services;
using Microsoft.Win32;

namespace Bratedex.LabelStudio;

public partial class MainWindow : Window
{
    /// <summary>The editing state the window binds to; vm.Template is the design on the canvas.</summary>
    readonly MainViewModel _vm = new();
    /// <summary>Undo history of vm.Template; every tracked edit redraws the canvas and marks the design unsaved.</summary>
    readonly UndoService _undo = new();
    /// <summary>Writes the recovery snapshot a moment after the last edit, not on every one.</summary>
    readonly DispatcherTimer _autoSaveTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>Set while the printer picker is filled, so filling it does not overwrite the setting.</summary>
    bool _fillingPrinters;

    /// <summary>Set by App before Show when a file was passed: App runs Start with the file, no welcome window.</summary>
    public bool SuppressWelcome { get; set; }

    /// <summary>The user's own templates, the folder TemplateChooserWindow lists under "My templates".</summary>
    static string MyTemplatesFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QuateTo", "Templates");

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        MediaShapeCombo.ItemsSource = Enum.GetValues<MediaShape>();
        LayerCombo.ItemsSource = Enum.GetValues<LayerType>();
        AlignmentCombo.ItemsSource = Enum.GetValues<TextAlign>();
        SymbologyCombo.ItemsSource = Enum.GetValues<BarcodeSymbology>();
        PlaceholderKindCombo.ItemsSource = Enum.GetValues<PlaceholderKind>();
        FitCombo.ItemsSource = Enum.GetValues<ImageFit>();
        ShapeKindCombo.ItemsSource = Enum.GetValues<ShapeKind>();

        _undo.StateChanged += (_, _) =>
        {
            _vm.CanUndo = _undo.CanUndo;
            _vm.CanRedo = _undo.CanRedo;
            CommandManager.InvalidateRequerySuggested();
        };
        _undo.DocumentChanged += (_, _) =>
        {
            _vm.IsDirty = true;
            _autoSaveTimer.Stop();
            _autoSaveTimer.Start();
            Redraw();
        };
        _autoSaveTimer.Tick += (_, _) =>
        {
            _autoSaveTimer.Stop();
            if (_vm.IsDirty) AutoSave.Write(_vm.Template, _vm.CurrentFilePath);
        };
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.Zoom) or nameof(MainViewModel.Template)) Redraw();
        };
        LabelRenderer.DesignContextChanged += DesignContextChanged;
        Closed += (_, _) => LabelRenderer.DesignContextChanged -= DesignContextChanged;
        ContentRendered += (_, _) => { if (!SuppressWelcome) Start(); };

        _undo.Reset(_vm.Template);
        ApplyPanels();
        UpdateEdition();
        Redraw();
    }

    void DesignContextChanged(object? sender, EventArgs e) => Redraw();

    /// <summary>
    /// Writes the box being typed in to its binding before a menu item, command or close acts: a box
    /// writes when it loses focus, and the menu, a focus scope of its own, leaves it focused.
    /// </summary>
    void CommitTypedText(object? sender, EventArgs e) =>
        (FocusManager.GetFocusedElement(this) as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

    // ───── Start ─────

    /// <summary>
    /// Runs once the window is on screen: reopens a recovery snapshot when the user wants it,
    /// otherwise opens the file the program was started with, if any, or shows the welcome window
    /// (unless switched off) and acts on its choice.
    /// </summary>
    public void Start(string? file = null)
    {
        if (AutoSave.TryRead() is { } snapshot)
        {
            var name = string.IsNullOrEmpty(snapshot.meta.OriginalPath) ? "an untitled design" : Path.GetFileName(snapshot.meta.OriginalPath);
            var answer = MessageBox.Show(this,
                $"Unsaved changes to {name} from {snapshot.meta.SavedUtc.ToLocalTime():g} were recovered.\n\nReopen them? (No discards them.)",
                "Recover design", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes)
            {
                SetDocument(snapshot.template, snapshot.meta.OriginalPath, dirty: true);
                return;
            }
            AutoSave.Clear();
        }

        if (file is not null) { OpenTemplateFile(file); return; }
        if (!AppSettings.Current.ShowWelcome) return;
        var welcome = new WelcomeWindow { Owner = this };
        if (welcome.ShowDialog() != true) return;
        switch (welcome.Action)
        {
            case WelcomeWindow.ActionKind.OpenDialog: OpenWithDialog(); break;
            case WelcomeWindow.ActionKind.OpenRecent: OpenTemplateFile(welcome.ChosenPath!); break;
            case WelcomeWindow.ActionKind.TemplateCopy: OpenAsCopy(welcome.ChosenPath!); break;
            case WelcomeWindow.ActionKind.Chooser: ChooseTemplate(); break;
            // Blank: the window already holds a blank label.
        }
    }

    // ───── Files ─────

    /// <summary>
    /// Makes <paramref name="template"/> the design being edited (the canvas redraws as vm.Template
    /// changes): a fresh undo history, the file it belongs to (null = untitled), and the data file
    /// it names, if any.
    /// </summary>
    void SetDocument(LabelTemplate template, string? path, bool dirty)
    {
        _vm.Template = template;
        _vm.CurrentFilePath = path;
        _undo.Reset(template);
        _vm.IsDirty = dirty;
        // A clean document means what was unsaved before has been saved or given up.
        if (!dirty) AutoSave.Clear();
        MediaPicker.SelectedItem = null;
        _vm.Data = null;
        if (!string.IsNullOrWhiteSpace(template.DataFilePath))
        {
            try
            {
                _vm.Data = DataSource.Load(template.DataFilePath, template.DataSheetName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"The design's data file could not be loaded:\n{template.DataFilePath}\n\n{ex.Message}",
                    "Data", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>Opens a saved design, from the command line, the menus or the welcome window.</summary>
    public void OpenTemplateFile(string path)
    {
        LabelTemplate template;
        try
        {
            template = TemplateSerializer.Load(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not open {Path.GetFileName(path)}.\n\n{ex.Message}", "Open",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        SetDocument(template, path, dirty: false);
        AppSettings.TouchRecent(path);
    }

    /// <summary>Opens a stock or saved template as a new, untitled design, so the original stays as it is.</summary>
    void OpenAsCopy(string path)
    {
        try
        {
            SetDocument(TemplateSerializer.Load(path), null, dirty: false);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not open {Path.GetFileName(path)}.\n\n{ex.Message}", "Template",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void OpenWithDialog()
    {
        var dialog = new OpenFileDialog { Filter = TemplateSerializer.FileFilter, Title = "Open a label design" };
        if (dialog.ShowDialog(this) == true) OpenTemplateFile(dialog.FileName);
    }

    void ChooseTemplate()
    {
        var chooser = new TemplateChooserWindow { Owner = this };
        if (chooser.ShowDialog() == true && chooser.ChosenPath is not null) OpenAsCopy(chooser.ChosenPath);
    }

    /// <summary>
    /// Asks what to do with unsaved changes before they would be lost. True when the caller may go
    /// on: nothing was unsaved, the design was saved, or the user chose to discard it.
    /// </summary>
    bool ConfirmDiscard()
    {
        if (!_vm.IsDirty) return true;
        var name = string.IsNullOrEmpty(_vm.CurrentFilePath) ? "Untitled" : Path.GetFileName(_vm.CurrentFilePath);
        var answer = MessageBox.Show(this, $"Save the changes to {name}?", "Unsaved changes",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        return answer == MessageBoxResult.Yes ? Save() : answer == MessageBoxResult.No;
    }

    bool Save() => _vm.CurrentFilePath is null ? SaveAs() : SaveTo(_vm.CurrentFilePath);

    bool SaveAs()
    {
        var dialog = new SaveFileDialog
        {
            Filter = TemplateSerializer.FileFilter,
            DefaultExt = TemplateSerializer.FileExtension,
            FileName = _vm.CurrentFilePath is null ? _vm.Template.Name ?? "Label" : Path.GetFileName(_vm.CurrentFilePath),
        };
        return dialog.ShowDialog(this) == true && SaveTo(dialog.FileName);
    }

    bool SaveTo(string path)
    {
        try
        {
            TemplateSerializer.Save(_vm.Template, path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not save {Path.GetFileName(path)}.\n\n{ex.Message}", "Save",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        _vm.CurrentFilePath = path;
        _vm.IsDirty = false;
        AutoSave.Clear();
        AppSettings.TouchRecent(path);
        return true;
    }

    void New_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // A new label keeps the stock of the one before it.
        if (ConfirmDiscard()) SetDocument(new LabelTemplate { Media = _vm.Template.Media.Clone() }, null, dirty: false);
    }

    void Open_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (ConfirmDiscard()) OpenWithDialog();
    }

    void Save_Executed(object sender, ExecutedRoutedEventArgs e) => Save();
    void SaveAs_Executed(object sender, ExecutedRoutedEventArgs e) => SaveAs();

    void ChooseTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (ConfirmDiscard()) ChooseTemplate();
    }

    void RecentMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        RecentMenu.Items.Clear();
        foreach (var path in AppSettings.Current.RecentFiles)
        {
            // Doubled underscores show as one instead of marking an access key.
            var item = new MenuItem { Header = path.Replace("_", "__") };
            item.Click += (_, _) => { if (ConfirmDiscard()) OpenTemplateFile(path); };
            RecentMenu.Items.Add(item);
        }
        if (RecentMenu.Items.Count == 0) RecentMenu.Items.Add(new MenuItem { Header = "(none)", IsEnabled = false });
    }

    /// <summary>
    /// Saves a copy of the design under a name into the user's templates folder, with its data
    /// file copied beside it, where the template chooser lists it. The open design stays as it is.
    /// </summary>
    void SaveAsMyTemplate_Click(object sender, RoutedEventArgs e)
    {
        var prompt = new TextPromptWindow("Name of the template:", _vm.Template.Name ?? "") { Owner = this };
        if (prompt.ShowDialog() != true || prompt.Value.Length == 0) return;
        var name = prompt.Value;
        var fileName = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        try
        {
            Directory.CreateDirectory(MyTemplatesFolder);
            var copy = TemplateSerializer.FromJson(TemplateSerializer.ToJson(_vm.Template));
            copy.Name = name;
            var data = copy.DataFilePath;
            if (!string.IsNullOrWhiteSpace(data) && !DataSource.IsUrl(data) && File.Exists(data))
            {
                var dataCopy = Path.Combine(MyTemplatesFolder, Path.GetFileName(data));
                if (!string.Equals(Path.GetFullPath(data), Path.GetFullPath(dataCopy), StringComparison.OrdinalIgnoreCase))
                    File.Copy(data, dataCopy, overwrite: true);
                copy.DataFilePath = dataCopy;
            }
            var path = Path.Combine(MyTemplatesFolder, fileName + TemplateSerializer.FileExtension);
            if (File.Exists(path) && MessageBox.Show(this, $"A template named {fileName} exists. Replace it?", "Save as my template",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            TemplateSerializer.Save(copy, path);
            MessageBox.Show(this, $"Saved to {path}.\nIt is listed under “My templates” in File → Choose template.",
                "Save as my template", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save the template.\n\n" + ex.Message, "Save as my template",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void Exit_Click(object sender, RoutedEventArgs e) => Close();

    void Window_Closing(object? sender, CancelEventArgs e)
    {
        CommitTypedText(sender, e);
        if (!ConfirmDiscard()) { e.Cancel = true; return; }
        _autoSaveTimer.Stop();
        AutoSave.Clear();
    }

    // ───── Undo ─────

    void Undo_CanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = _vm.CanUndo;
    void Redo_CanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = _vm.CanRedo;

    void Undo_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (_undo.Undo() is { } template) _vm.Template = template;
    }

    void Redo_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (_undo.Redo() is { } template) _vm.Template = template;
    }

    // ───── Canvas ─────

    /// <summary>Screen units per millimetre at the current zoom: model mm × ScreenPerMm = canvas position.</summary>
    double ScreenPerMm => _vm.Zoom * Units.MmToDiu(1);

    /// <summary>
    /// Draws vm.Template at vm.Zoom into LabelImage, scales the die lines to match and sizes
    /// LabelCanvas to the label. Runs on every change of the design, the zoom or the design context.
    /// </summary>
    void Redraw()
    {
        double w = Units.MmToDiu(_vm.Template.Media.WidthMm), h = Units.MmToDiu(_vm.Template.Media.HeightMm);
        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            dc.PushTransform(new ScaleTransform(_vm.Zoom, _vm.Zoom));
            // The clip keeps the image's bounds at the label's, so it lines up with the die lines.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
            LabelRenderer.RenderLabel(dc, _vm.Template);
            dc.Pop();
            dc.Pop();
        }
        LabelImage.Source = new DrawingImage(drawing);
        DieOverlay.RenderTransform = new ScaleTransform(_vm.Zoom, _vm.Zoom);
        LabelCanvas.Width = w * _vm.Zoom;
        LabelCanvas.Height = h * _vm.Zoom;
        AfterRedraw();
    }

    /// <summary>Runs at the end of every Redraw, for what is drawn over the label (the selection frame).</summary>
    partial void AfterRedraw();

    void Zoom_Click(object sender, RoutedEventArgs e) =>
        _vm.Zoom *= double.Parse((string)((FrameworkElement)sender).Tag, CultureInfo.InvariantCulture);

    // ───── Media ─────

    void MediaPicker_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The design gets its own copy, so editing it leaves the catalogue entry alone.
        if (MediaPicker.SelectedItem is MediaDefinition media) _vm.Template.Media = media.Clone();
    }

    void SaveMediaToCatalogue_Click(object sender, RoutedEventArgs e)
    {
        var error = MediaCatalogue.Append(_vm.Template.Media.Clone());
        MessageBox.Show(this, error is null
                ? "The media was saved to the catalogue. It is listed from the next start."
                : "Could not save the media.\n\n" + error,
            "Save to catalogue", MessageBoxButton.OK, error is null ? MessageBoxImage.Information : MessageBoxImage.Error);
    }

    void ManageMedia_Click(object sender, RoutedEventArgs e) =>
        new ManageLocalEntriesWindow { Owner = this }.ShowDialog();

    // ───── Edition and licence ─────

    /// <summary>Shows the licence banner and fills the printer picker for the edition in force.</summary>
    void UpdateEdition()
    {
        LicenceBanner.Visibility = StudioLicense.Current.FullFeatures ? Visibility.Collapsed : Visibility.Visible;
        LicenceBannerText.Text = "Licence required: " + StudioLicense.Current.Status.Message;
        var items = PrinterCapabilities.SelectorItems(StudioLicense.Current.AllPrinterFeatures);
        var saved = PrinterCapabilities.MigrateLegacyName(AppSettings.Current.TargetPrinter);
        _fillingPrinters = true;
        TargetPrinterCombo.ItemsSource = items;
        TargetPrinterCombo.SelectedItem = items.Contains(saved) ? saved : PrinterCapabilities.AutoDetect;
        _fillingPrinters = false;
    }

    void Licence_Click(object sender, RoutedEventArgs e)
    {
        new LicensingDialog { Owner = this }.ShowDialog();
        _vm.RefreshEditionPresentation();
        UpdateEdition();
    }

    void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    // ───── View ─────

    /// <summary>Shows or hides the side panels and scales them, as AppSettings holds.</summary>
    void ApplyPanels()
    {
        var settings = AppSettings.Current;
        Sidebar.Visibility = settings.ShowSidebar ? Visibility.Visible : Visibility.Collapsed;
        PropertiesPanel.Visibility = settings.ShowPropertiesPanel ? Visibility.Visible : Visibility.Collapsed;
        SidebarMenu.IsChecked = settings.ShowSidebar;
        PropertiesMenu.IsChecked = settings.ShowPropertiesPanel;
        var scale = new ScaleTransform(settings.UiPanelScale, settings.UiPanelScale);
        Sidebar.LayoutTransform = scale;
        PropertiesPanel.LayoutTransform = scale;
    }

    void PanelVisibility_Click(object sender, RoutedEventArgs e)
    {
        AppSettings.Current.ShowSidebar = SidebarMenu.IsChecked;
        AppSettings.Current.ShowPropertiesPanel = PropertiesMenu.IsChecked;
        AppSettings.Save();
        ApplyPanels();
    }

    void PanelScale_Click(object sender, RoutedEventArgs e)
    {
        AppSettings.Current.UiPanelScale = double.Parse((string)((FrameworkElement)sender).Tag, CultureInfo.InvariantCulture);
        AppSettings.Save();
        ApplyPanels();
    }

    void TargetPrinter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingPrinters || TargetPrinterCombo.SelectedItem is not string name) return;
        AppSettings.Current.TargetPrinter = name;
        AppSettings.Save();
    }
}
