/*
 * The command half of the designer window: loading and stepping through data, printing, preview,
 * export, and the tool windows opened from the menus. The preview row of the data drives the
 * renderer's DesignContext, so the canvas shows the label merged with that row; every print and
 * export gets the same row's context without the preview's sample names.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Printing;
using Bratedex.LabelStudio.Rendering;
using Bratedex.LabelStudio.Services;
using Microsoft.Win32;

namespace Bratedex.LabelStudio;

public partial class MainWindow
{
    /// <summary>Token names the renderer fills by itself, so they are never asked for.</summary>
    static readonly Regex BuiltInToken = new(@"^(Counter\s*(\+\s*\d+)?|Date|Time)$", RegexOptions.IgnoreCase);

    /// <summary>Keeps the design context in step with the preview row, the design and its counter.</summary>
    void DataBar_Loaded(object sender, RoutedEventArgs e)
    {
        // A new data source also raises PreviewRowDisplay, once its row is back at the first.
        _vm.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(MainViewModel.PreviewRowDisplay) or nameof(MainViewModel.Template)) UpdateDesignContext();
        };
        _undo.DocumentChanged += (_, _) => UpdateDesignContext();
        UpdateDesignContext();
    }

    /// <summary>
    /// The context of the preview row: its data, row and the template's counter. Sample names
    /// stand in for missing values only on the canvas, never in what is printed or exported.
    /// </summary>
    MergeContext PreviewContext(bool sampleFallback = false) => new()
    {
        Data = _vm.Data, RowIndex = _vm.PreviewRowIndex, Counter = _vm.Template.CounterStart,
        CounterPadding = _vm.Template.CounterPadding, SampleFallback = sampleFallback,
    };

    /// <summary>
    /// Hands the preview row's context and the template's colour rules to the renderer. The context
    /// is replaced (and the canvas redrawn) only when something in it changed, not on every edit.
    /// </summary>
    void UpdateDesignContext()
    {
        LabelRenderer.DesignValueStyles = _vm.Template.ValueStyles;
        var ctx = PreviewContext(sampleFallback: true);
        var old = LabelRenderer.DesignContext;
        if (old is null || old.Data != ctx.Data || old.RowIndex != ctx.RowIndex || old.Counter != ctx.Counter || old.CounterPadding != ctx.CounterPadding)
            LabelRenderer.DesignContext = ctx;
    }

    void PreviewRowStep_Click(object sender, RoutedEventArgs e) =>
        _vm.PreviewRowDisplay += int.Parse((string)((FrameworkElement)sender).Tag, CultureInfo.InvariantCulture);

    // ───── Data ─────

    void LoadDataFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = DataSource.FileFilter, Title = "Load data" };
        if (dialog.ShowDialog(this) == true) LoadData(dialog.FileName);
    }

    void LoadDataUrl_Click(object sender, RoutedEventArgs e)
    {
        var prompt = new UrlPromptWindow(_vm.Template.DataFilePath ?? "") { Owner = this };
        if (prompt.ShowDialog() == true) LoadData(prompt.Url);
    }

    /// <summary>
    /// Loads a data file or web address, asking which sheet when the workbook has several, and
    /// names it in the template so it loads again with the design.
    /// </summary>
    void LoadData(string path)
    {
        try
        {
            string? sheet = null;
            var sheets = DataSource.GetSheetNames(path);
            if (sheets.Count > 1)
            {
                var picker = new SheetPickerWindow(sheets, _vm.Template.DataSheetName) { Owner = this };
                if (picker.ShowDialog() != true) return;
                sheet = picker.SelectedSheet;
            }
            _vm.Data = DataSource.Load(path, sheet);
            _vm.Template.DataFilePath = path;
            _vm.Template.DataSheetName = sheet;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not load {path}.\n\n{ex.Message}", "Data", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Reads the data file again, after the front desk added a visitor to it.</summary>
    void ReloadData()
    {
        if (_vm.Data is not { FilePath.Length: > 0 } data) return;
        try
        {
            _vm.Data = DataSource.Load(data.FilePath, data.SheetName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not reload {data.FilePath}.\n\n{ex.Message}", "Data", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>The records kept in the label, those ticked for printing, become the data; no file is named any more.</summary>
    void UseRecords_Click(object sender, RoutedEventArgs e)
    {
        _vm.Data = DataSource.FromRecords(_vm.Template.Records, selectedOnly: true);
        _vm.Template.DataFilePath = null;
        _vm.Template.DataSheetName = null;
    }

    void EditRecords_Click(object sender, RoutedEventArgs e)
    {
        if (new RecordsWindow(_vm.Template, _vm.CurrentFilePath) { Owner = this }.ShowDialog() != true) return;
        // Data built from the records (it has no file) follows the edit.
        if (_vm.Data is { FilePath.Length: 0 })
            _vm.Data = DataSource.FromRecords(_vm.Template.Records, selectedOnly: true);
    }

    void ColourRules_Click(object sender, RoutedEventArgs e) =>
        new ColourRulesWindow(_vm.Template, _vm.Data) { Owner = this }.ShowDialog();

    // ───── Print ─────

    /// <summary>
    /// With data, the rows BatchPrintWindow asks for; without, vm.Copies of one label, with the
    /// values of its fields asked first. The counter the print used up is kept in the template.
    /// </summary>
    void Print_Click(object sender, RoutedEventArgs e)
    {
        var template = _vm.Template;
        try
        {
            if (_vm.Data is { } data)
            {
                var batch = new BatchPrintWindow(template, data) { Owner = this };
                if (batch.ShowDialog() != true) return;
                long next;
                if (batch.SelectedRows is { } rows)
                    PrintService.PrintBatch(template, data, rows, batch.CopiesPerLabel, batch.Passes, out next);
                else
                    PrintService.PrintBatch(template, data, batch.FromRow, batch.ToRow, batch.CopiesPerLabel, batch.Passes, out next);
                if (MergeContext.UsesCounter(template)) template.CounterStart = next;
                return;
            }

            MergeContext? ctx = null;
            var fields = FieldNames(template);
            if (fields.Count > 0)
            {
                var prompt = new PromptWindow(fields.Select(f => (f, PreviewContext().Resolve(f, ""))).ToList()) { Owner = this };
                if (prompt.ShowDialog() != true) return;
                var table = new RecordTable { Columns = fields };
                table.Rows.Add(new RecordRow { Values = [.. prompt.Values] });
                ctx = new MergeContext { Data = DataSource.FromRecords(table), RowIndex = 0, Counter = template.CounterStart, CounterPadding = template.CounterPadding };
            }
            PrintService.Print(template, _vm.Copies, ctx, "Single");
            if (MergeContext.UsesCounter(template)) template.CounterStart = PrintService.NextCounter(template, ctx?.Data, [0], _vm.Copies);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Printing failed.\n\n" + ex.Message, "Print", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Every binding and {token} of the template's text and barcodes, each once, in label order.</summary>
    static List<string> FieldNames(LabelTemplate template)
    {
        var names = new List<string>();
        void Add(string? name)
        {
            name = name?.Trim();
            if (string.IsNullOrEmpty(name) || BuiltInToken.IsMatch(name)) return;
            if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
        }
        foreach (var el in template.Elements)
        {
            var (binding, text) = el switch
            {
                TextElement t => (t.Binding, t.Text),
                BarcodeElement b => (b.Binding, b.Value),
                _ => (null, null),
            };
            Add(binding);
            foreach (Match m in MergeContext.TokenRegex.Matches(text ?? "")) Add(m.Groups[1].Value);
        }
        return names;
    }

    void PrintPreview_Click(object sender, RoutedEventArgs e) =>
        new PreviewWindow(_vm.Template, _vm.Copies, PreviewContext()) { Owner = this }.ShowDialog();

    void PrintRun_Click(object sender, RoutedEventArgs e) => new PrintRunWindow { Owner = this }.ShowDialog();

    /// <summary>The layout is summed up for the labels the next print makes: every data row, or the copies.</summary>
    void SheetLayout_Click(object sender, RoutedEventArgs e) =>
        new SheetLayoutWindow(_vm.Template, _vm.Data?.Rows.Count ?? _vm.Copies) { Owner = this }.ShowDialog();

    void PrintHistory_Click(object sender, RoutedEventArgs e) => new PrintHistoryWindow { Owner = this }.ShowDialog();

    // ───── Export ─────

    void ExportImage_Click(object sender, RoutedEventArgs e) =>
        new ExportWindow(_vm.Template, PreviewContext()) { Owner = this }.ShowDialog();

    void ExportZpl_Click(object sender, RoutedEventArgs e) =>
        new ZplExportWindow(_vm.Template, _vm.Data, _vm.PreviewRowIndex, _vm.Copies) { Owner = this }.ShowDialog();

    // ───── Tools ─────

    /// <summary>Modeless, so the design stays open beside it; badges print from the design as it is edited.</summary>
    void FrontDesk_Click(object sender, RoutedEventArgs e)
    {
        var desk = new FrontDeskWindow(_vm.Template, _vm.Data) { Owner = this };
        desk.BadgePrinted += _ => UpdateDesignContext();
        desk.RegisterAppended += ReloadData;
        desk.Show();
    }

    void CostEstimate_Click(object sender, RoutedEventArgs e)
    {
        var estimate = new CostEstimateWindow(_vm.Template, PreviewContext()) { Owner = this };
        estimate.ShowDialog();
        if (estimate.MediaCostChanged) _vm.IsDirty = true;
    }

    void DieDrawingImport_Click(object sender, RoutedEventArgs e) =>
        new DieDrawingImportWindow { Owner = this }.ShowDialog();
}
