/*
 * Edits a copy of a design's records in a grid and writes them back to the template only when OK
 * is pressed. The constructor copies the template's records into a private DataTable, and every
 * button works on that table. Column 0 of the table is always the print tick, and data column i of
 * the records sits at table column i + 1. After any column change the grid's columns are rebuilt
 * from the table, and row edits update the status line. OK turns the table back into a new
 * RecordTable and assigns it to the template.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio;

/// The user's records as a spreadsheet — the data behind one design.
///
/// Why DataGrid and not a bare Excel control: because the whole app deliberately drops
/// Microsoft Office — there is no Excel anywhere to host, and nothing to license.  A DataGrid
/// bound to a DataTable gives the user a real grid that feels exactly like one, with none of the
/// dependencies.  Formulas are deliberately NOT offered: the data is names, part numbers and
/// serials, and a formula box would only be one more thing that can be wrong.
///
/// Whatever else it does, this window keeps one result that was already relied upon: OK hands
/// the records back to the design, and the design only changes if the user saves it.
public partial class RecordsWindow : Window {
    const string TickColumn = "✓";

    readonly LabelTemplate _template;
    readonly string? _labelPath;

    /// <summary>
    /// The template is written to only by Ok_Click. The label path is used only to choose where the
    /// export dialog starts.
    /// </summary>
    public RecordsWindow(LabelTemplate template, string? labelPath = null) {
        InitializeComponent();
        _template  = template;
        _labelPath = labelPath;
        // The order matters: the table is filled before the grid is bound to it, and Rebuild then
        // creates the grid's columns and sets the status once. The handlers are attached last, so
        // loading does not update the status once per row.
        Load(template.Records);
        Grid.ItemsSource = _table.DefaultView;
        Rebuild();
        _table.RowChanged += (_, _) => UpdateStatus();
        // A row deleted in the grid itself (the Delete key) is let go at once, as DeleteRows_Click
        // does, so no row stays behind in the Deleted state, where reading it throws.
        _table.RowDeleted += (_, _) => { _table.AcceptChanges(); UpdateStatus(); };
    }

    // A DataTable rather than the record table itself: the grid needs column names it can bind
    // to (spaces, punctuation, duplicates could all appear), and those belong to presentation,
    // not to the data model.  SafeName maps them back.
    readonly DataTable _table = new();

    void Load(RecordTable source) {
        _table.Columns.Add(TickColumn, typeof(bool));
        foreach (var c in source.Columns)
            _table.Columns.Add(SafeName(c), typeof(string));

        // Each stored value goes to the same position plus one. A row shorter than the column list
        // is padded with "", and a null value also becomes "".
        foreach (var row in source.Rows) {
            var r = _table.NewRow();
            r[0] = row.Selected;
            for (int i = 0; i < source.Columns.Count; i++)
                r[i + 1] = i < row.Values.Count ? row.Values[i] ?? "" : "";
            _table.Rows.Add(r);
        }

        // An empty record set would give the user no way to type anything: a bound DataGrid with no
        // columns has nothing to edit.  Two empty columns are a sensible starting point.
        if (_table.Columns.Count == 1) {
            _table.Columns.Add("Name", typeof(string));
            _table.Columns.Add("Company", typeof(string));
        }
    }

    /// A column name that is both bindable and unique.
    string SafeName(string name) {
        // A blank name becomes "Column", and other names are trimmed. A taken name gets a counter
        // starting at 2: with "Name" and "Name 2" already present, "Name" becomes "Name 3".
        var s = string.IsNullOrWhiteSpace(name) ? "Column" : name.Trim();
        var n = s; int i = 2;
        while (_table.Columns.Contains(n)) n = $"{s} {i++}";
        return n;
    }

    /// The grid's columns are rebuilt rather than mutated in place: renaming or removing a
    /// column while it is bound confuses DataGrid far more than a full rebuild does.
    void Rebuild() {
        Grid.Columns.Clear();

        // The tick column first, and NEVER removable — it is how the user chooses what to print,
        // and it maps back to the one thing that is stored about it: Selected.
        Grid.Columns.Add(new DataGridCheckBoxColumn {
            Header  = TickColumn,
            Binding = new Binding(TickColumn) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            Width   = 34,
        });

        // This starts at 1 because column 0 already has its check-box column. The indexer path
        // "[name]" binds through the row's indexer, so names with spaces or dots still bind. The
        // header is the column name, and CurrentDataColumn uses that to find the column again.
        for (int i = 1; i < _table.Columns.Count; i++) {
            string name = _table.Columns[i].ColumnName;
            Grid.Columns.Add(new DataGridTextColumn {
                Header  = name,
                Binding = new Binding($"[{name}]") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
                Width   = new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        }
        UpdateStatus();
    }

    void UpdateStatus() {
        int all = _table.Rows.Count;
        // A cell that is not a true bool, such as DBNull in a row that was only partly filled,
        // counts as unticked. One record gives "1 record · 0 ticked for printing".
        int ticked = _table.Rows.Cast<DataRow>().Count(r => r[0] is bool b && b);
        StatusText.Text = all == 0
            ? "No records yet."
            : $"{all} record{(all == 1 ? "" : "s")} · {ticked} ticked for printing";
    }

    // ── Columns ──────────────────────────────────────────────────────────

    string? Ask(string prompt, string initial) {
        var w = new TextPromptWindow(prompt, initial) { Owner = this };
        // Returns null when the prompt is cancelled. Callers treat null and blank text alike, as
        // "do nothing".
        return w.ShowDialog() == true ? w.Value : null;
    }

    void AddColumn_Click(object sender, RoutedEventArgs e) {
        var name = Ask("Column name — this is what {Tokens} match:", "");
        if (string.IsNullOrWhiteSpace(name)) return;
        _table.Columns.Add(SafeName(name), typeof(string));
        Rebuild();
    }

    void RenameColumn_Click(object sender, RoutedEventArgs e) {
        var col = CurrentDataColumn();
        if (col is null) return;
        var name = Ask("New name — any {Token} using the old name must be updated too:", col.ColumnName);
        // Returning early when the name is unchanged, and taking a change of case or spacing as it
        // is, keeps SafeName from seeing the column's own name as taken and adding " 2" to it.
        if (string.IsNullOrWhiteSpace(name) || name == col.ColumnName) return;
        col.ColumnName = name.Trim().Equals(col.ColumnName, StringComparison.OrdinalIgnoreCase) ? name.Trim() : SafeName(name);     // a ColumnName change needs no rebuild of the data, only of the view
        Rebuild();
    }

    void RemoveColumn_Click(object sender, RoutedEventArgs e) {
        var col = CurrentDataColumn();
        if (col is null) return;
        if (MessageBox.Show(this, $"Remove the column “{col.ColumnName}” and everything in it?",
                "Records", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _table.Columns.Remove(col);
        Rebuild();
    }

    /// The data column under the grid's current cell, or null with something said about it.
    DataColumn? CurrentDataColumn() {
        // Display index 0 is the tick column, which cannot be renamed or removed, so it gets the
        // same hint as having no cell selected.
        if (Grid.CurrentColumn is null || Grid.CurrentColumn.DisplayIndex == 0) {
            MessageBox.Show(this, "Click a cell in the column first.", "Records",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        // The grid column holds no link to its DataColumn, so the header text set in Rebuild is
        // used to look it up.
        var name = Grid.CurrentColumn.Header?.ToString() ?? "";
        return _table.Columns.Contains(name) ? _table.Columns[name] : null;
    }

    // ── Rows ─────────────────────────────────────────────────────────────

    void AddRow_Click(object sender, RoutedEventArgs e) {
        var r = _table.NewRow();
        r[0] = true;                                  // a row the user adds is one meant to be printed
        // New cells are set to "" rather than left as DBNull, so that the text columns start with
        // a value.
        for (int i = 1; i < _table.Columns.Count; i++) r[i] = "";
        _table.Rows.Add(r);
        UpdateStatus();
    }

    void DuplicateRow_Click(object sender, RoutedEventArgs e) {
        // The selection is copied to a list before rows are added. The cloned ItemArray copies the
        // tick state as well as every value.
        foreach (var v in Grid.SelectedItems.Cast<object>().OfType<DataRowView>().ToList()) {
            var copy = _table.NewRow();
            copy.ItemArray = (object[])v.Row.ItemArray.Clone();
            _table.Rows.Add(copy);
        }
        UpdateStatus();
    }

    void DeleteRows_Click(object sender, RoutedEventArgs e) {
        // The list is taken before any deletes, because deleting rows changes the grid's
        // selection.
        var rows = Grid.SelectedItems.Cast<object>().OfType<DataRowView>().ToList();
        if (rows.Count == 0) return;
        if (MessageBox.Show(this, $"Delete {rows.Count} record(s)?",
                "Records", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        foreach (var v in rows) v.Row.Delete();
        _table.AcceptChanges();                       // we are working on a copy of the stored records, not against them
        UpdateStatus();
    }

    void TickAll_Click(object sender, RoutedEventArgs e)   => SetAllTicks(true);
    void UntickAll_Click(object sender, RoutedEventArgs e) => SetAllTicks(false);

    void SetAllTicks(bool on) {
        // An edit still open in a cell is committed first, so it is in the row before every tick
        // is overwritten.
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        foreach (DataRow r in _table.Rows) r[0] = on;
        UpdateStatus();
    }

    // ── Filtering ────────────────────────────────────────────────────────

    void Search_Changed(object sender, TextChangedEventArgs e) {
        // A DataView filter over all text columns — what a spreadsheet's filter box does.
        var q = SearchBox.Text.Trim().Replace("'", "''");
        // An empty query clears the filter and shows every row.
        if (q.Length == 0) { _table.DefaultView.RowFilter = ""; return; }
        // Only string columns are searched, which leaves out the bool tick column. Single quotes
        // were doubled above so that the text stays inside the filter's quoted literal. "ab" gives
        // [Name] LIKE '%ab%' OR [Company] LIKE '%ab%'.
        var parts = _table.Columns.Cast<DataColumn>()
            .Where(c => c.DataType == typeof(string))
            .Select(c => $"CONVERT([{c.ColumnName}], 'System.String') LIKE '%{q}%'");
        try { _table.DefaultView.RowFilter = string.Join(" OR ", parts); }
        catch { _table.DefaultView.RowFilter = ""; }   // a filter the parser will not take must not kill the window
    }

    // ── Import / export ──────────────────────────────────────────────────

    void Import_Click(object sender, RoutedEventArgs e) {
        var dialog = new OpenFileDialog {
            Filter = "Data files (*.csv;*.xlsx;*.xls;*.txt)|*.csv;*.xlsx;*.xls;*.txt|" +
                     "CSV (*.csv;*.txt)|*.csv;*.txt|Excel (*.xlsx;*.xls)|*.xlsx;*.xls|All files (*.*)|*.*",
            Title  = "Import records",
        };
        if (dialog.ShowDialog(this) != true) return;

        DataSource source;
        // A file that fails to load leaves the table untouched.
        try { source = DataSource.Load(dialog.FileName); }
        catch (Exception ex) {
            MessageBox.Show(this, "The file could not be read.\n\n" + ex.Message, "Records",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An empty sheet takes the file's columns; one that already has records asks whether
        // to replace them or add to them, so importing never silently doubles them.
        if (_table.Rows.Count == 0 ||
            MessageBox.Show(this, "Replace the records already here?\n\nYes = replace · No = add to them",
                    "Import records", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
            // Replacing clears the rows before the columns, then puts the tick column back at
            // position 0 so that the index convention still holds.
            _table.Clear();
            _table.Columns.Clear();
            _table.Columns.Add(TickColumn, typeof(bool));
            foreach (var c in source.Columns) _table.Columns.Add(SafeName(c), typeof(string));
        }

        foreach (var cells in source.Rows) {
            var r = _table.NewRow();
            r[0] = true;                              // an imported line is a record to print, like one the user adds
            // When adding to existing records, the file's columns are matched by position, not by
            // name. With two columns in the sheet and three in the file, the third value is
            // dropped. With one column in the file, the second column stays DBNull, and OK turns
            // that into "".
            for (int i = 0; i < source.Columns.Length && i + 1 < _table.Columns.Count; i++)
                r[i + 1] = i < cells.Length ? cells[i] : "";
            _table.Rows.Add(r);
        }
        Rebuild();
    }

    void Export_Click(object sender, RoutedEventArgs e) {
        var name = string.IsNullOrWhiteSpace(_template.Name) ? "records" : _template.Name!;
        // Any character that cannot be used in a file name becomes '-', so the suggested name is
        // always valid.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');

        // The design's folder may be under Program Files, where Windows lets the user READ a
        // design but never WRITE next to it.  Start where a file can be kept, and turn the
        // failure into a sentence rather than a step to interpret.
        var startFolder = WritableStartFolder();

        var dialog = new SaveFileDialog {
            Filter   = "CSV (*.csv)|*.csv",
            FileName = Path.Combine(startFolder, name + " records.csv"),
            InitialDirectory = startFolder,
            RestoreDirectory = true,
        };
        if (dialog.ShowDialog(this) != true) return;

        var sb = new StringBuilder();
        // Skip(1) leaves the tick column out of the export. Each row then reads r[i + 1] for the
        // i-th exported name, so the header and the values stay aligned.
        var cols = _table.Columns.Cast<DataColumn>().Skip(1).Select(c => c.ColumnName).ToList();
        sb.AppendLine(string.Join(",", cols.Select(Csv)));
        foreach (DataRow r in _table.Rows)
            sb.AppendLine(string.Join(",", cols.Select((_, i) => Csv(r[i + 1]?.ToString() ?? ""))));
        try {
            // When the write fails, the file's content is dropped and only the message is shown.
            File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
        } catch (Exception ex) {
            MessageBox.Show(this,
                "The file could not be written.\n\n" + ex.Message + "\n\n" +
                "That folder is read-only — the shipped Templates folder under Program Files usually is. " +
                "Try Documents, or anywhere of your own.", "Records",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// The design's folder when the user can write to it, Documents otherwise —
    /// never a folder that will not take a file.
    string WritableStartFolder() {
        var inFolder = string.IsNullOrWhiteSpace(_labelPath) ? null : Path.GetDirectoryName(_labelPath);
        // The design's folder is used only when a probe file can actually be created there. An
        // unsaved design, with no path, starts in Documents.
        if (!string.IsNullOrWhiteSpace(inFolder) && CanWrite(inFolder)) return inFolder;
        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    /// Whether `folder` will take a new file. Folder write access rather than a permission model,
    /// deliberately: it is what decides here, and it matches what the save dialog reports when the
    /// write then fails.
    static bool CanWrite(string folder) {
        try {
            // DeleteOnClose removes the probe when the using block ends, so a successful check
            // leaves nothing behind. Any exception means the folder is treated as not writable.
            using var probe = File.Create(Path.Combine(folder, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose);
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// Only values containing a comma, a double quote or a newline are quoted, and their quotes are
    /// doubled: a,b becomes "a,b", and say "hi" becomes "say ""hi""".
    /// </summary>
    static string Csv(string v) =>
        v.Contains(',') || v.Contains('"') || v.Contains('\n')
            ? "\"" + v.Replace("\"", "\"\"") + "\""
            : v;

    // ── OK ───────────────────────────────────────────────────────────────

    /// Back to the model. Everything else in this window lives on a copy, so nothing reaches
    /// LabelTemplate.Records until the user has said OK — and even then the design only changes
    /// when it is saved, which is the application's one consistent result.
    void Ok_Click(object sender, RoutedEventArgs e) {
        // Commits the cell still being edited, so the last thing typed is included in the records.
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        var records = new RecordTable();
        foreach (DataColumn c in _table.Columns)
            if (c.Ordinal > 0) records.Columns.Add(c.ColumnName);
        foreach (DataRow r in _table.Rows) {
            if (r.RowState == DataRowState.Deleted) continue;    // AcceptChanges at delete time normally; this is the backstop
            // Only a true bool ticks the record. DBNull or any other value gives Selected = false.
            var row = new RecordRow { Selected = r[0] is bool b && b };
            for (int i = 1; i < _table.Columns.Count; i++) row.Values.Add(r[i]?.ToString() ?? "");
            records.Rows.Add(row);
        }
        // A new RecordTable replaces the old one rather than updating it, so a window closed
        // without OK never changes the template.
        _template.Records = records;
        DialogResult = true;
    }
}
