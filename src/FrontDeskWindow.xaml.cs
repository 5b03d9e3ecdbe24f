/*
 * Runs a reception desk: it builds one text box per data field the badge template references, lets
 * staff fill them by searching a loaded attendee table or by typing, shows a live preview, and
 * prints one badge per click. Search fills, field edits and photo changes all lead to
 * RefreshPreview, which renders the template with a one-row merge built from the boxes.
 * Print_Click writes the boxes to a temporary one-row CSV, prints, and advances the template's
 * shared counter. It then records the values through AppendRegister, which appends to the loaded
 * file when that is a local CSV or text file and otherwise keeps them for Save register. The photo
 * is swapped into the template's image element only for the length of one render or print and is
 * restored afterwards, so both paths must keep that save-and-restore pairing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Bratedex.LabelStudio;

using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Printing;
using Bratedex.LabelStudio.Rendering;
using Bratedex.LabelStudio.Services;

/// <summary>
/// Attendance window for people running badge reception: the template and data come
/// from the launching window; every visitor needs only the template's fields, an
/// optional photo, and a single Print click. A live badge preview is shown, and
/// external edits to the open data file are picked up when searching (file stamp check).
/// </summary>
public partial class FrontDeskWindow
{
    /// <summary>
    /// Shared with the launching window: the counter is advanced on this object after each print,
    /// and a photo is briefly written into one of its elements, so changes here are visible outside
    /// this window.
    /// </summary>
    readonly LabelTemplate _template;
    /// <summary>
    /// Not readonly because RefreshDataIfChanged swaps in a freshly loaded table; the file path and
    /// sheet name carry over, so the register target stays the same.
    /// </summary>
    DataSource? _data;
    /// <summary>
    /// Last-write time in UTC last seen for the data file. It keeps its default when the initial
    /// read failed, so the first search then reloads the file once it can be read.
    /// </summary>
    DateTime _dataFileStamp;
    /// <summary>
    /// Null when no image element's name contains "photo"; the photo group then stays hidden and no
    /// photo can be set.
    /// </summary>
    readonly ImageElement? _photoTarget;
    /// <summary>
    /// Raw bytes of the current captured or browsed image; cleared after every successful print.
    /// </summary>
    byte[]? _photoBytes;
    /// <summary>
    /// One entry per wanted field, in display order; this order is also the column order of the
    /// temporary CSV, of each session register row and of the saved register header.
    /// </summary>
    readonly List<(string Field, TextBox Box)> _fields = [];
    /// <summary>
    /// Every printed visitor's values in _fields order, kept even when the CSV append succeeds, so
    /// Save register can write the whole session.
    /// </summary>
    readonly List<string[]> _sessionRegister = [];
    /// <summary>True while the form was filled by picking a search result — cleared the
    /// moment the operator types over it, so checked-in attendees are swipe-to-print.</summary>
    bool _autoFilledFromSearch;

    /// <summary>Raised with the current counter value after each print (so the
    /// designer window can reflect it).</summary>
    public event Action<long>? BadgePrinted;

    /// <summary>Raised after every local-CSV register append (MainWindow reloads its grid).</summary>
    public event Action? RegisterAppended;

    /// <summary>
    /// The Save register button stays hidden when printed rows go straight into a local CSV or text
    /// file; AppendRegister reveals it later if an append fails.
    /// </summary>
    public FrontDeskWindow(LabelTemplate template, DataSource? data)
    {
        InitializeComponent();
        _template = template;
        _data = data;
        // "Photo" here is heuristic: any image element whose name mentions photo.
        _photoTarget = _template.Elements.OfType<ImageElement>()
                                .FirstOrDefault(i => (i.Name ?? "").Contains("photo", StringComparison.OrdinalIgnoreCase));
        if (_photoTarget is not null) PhotoGroup.Visibility = Visibility.Visible;
        BuildFields();
        if (_data is null || !IsLocalCsv(_data)) SaveRegisterButton.Visibility = Visibility.Visible;
        // Searchable pool: only where something pre-registered the attendees.
        if (_data is { Rows.Count: > 0 })
        {
            SearchGroup.Visibility = Visibility.Visible;
            // The stamp is only recorded for files on disk; for a URL source it stays unset and
            // RefreshDataIfChanged never reloads.
            if (!DataSource.IsUrl(_data.FilePath))
                try { _dataFileStamp = File.GetLastWriteTimeUtc(_data.FilePath); } catch { }
        }
        StatusText.Text = _data is not null && IsLocalCsv(_data)
            ? "Register: appending to " + _data.DisplayName
            : "Register: this session (use Save register… to keep it)";
    }

    // ------------------------------------------------------------ search/autofill

    /// <summary>Pick any changed external file up (e.g. the designer saved a new
    /// CSV with different columns), keeping the register target.</summary>
    void RefreshDataIfChanged()
    {
        if (_data is null || DataSource.IsUrl(_data.FilePath)) return;
        try
        {
            var stamp = File.GetLastWriteTimeUtc(_data.FilePath);
            // A reload happens whenever the write time differs from the stored one, whether it
            // moved forwards or backwards.
            if (stamp == _dataFileStamp) return;
            // Load runs before the stamp is stored, so if it throws, the old stamp remains and the
            // next search retries the reload.
            _data = DataSource.Load(_data.FilePath, _data.SheetName);
            _dataFileStamp = stamp;
        }
        catch { /* unreadable/locked right now — keep current pool; next stamp wins */ }
    }

    /// <summary>All space-separated terms must appear (case-insensitively) in a
    /// row — "john ibm" finds John Smith at IBM regardless of column/order.</summary>
    void Search_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_data is null) return;
        RefreshDataIfChanged();
        var query = SearchBox.Text.Trim();
        // Queries shorter than two characters after trimming clear the results and restore the
        // hint, so a single stray keystroke never lists the table.
        if (query.Length < 2)
        {
            SearchResults.Visibility = Visibility.Collapsed;
            SearchResults.ItemsSource = null;
            SearchStatus.Text = "Type to search the loaded list. Walk-ups who did not pre-register: just type their details below — printing adds them to the register.";
            return;
        }
        // Example: "jo acme" gives the terms jo and acme. A row John, Smith, Acme Ltd matches
        // because each term is found in some cell, even in different cells, and it is shown as its
        // first three non-blank cells joined by a dot separator.
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var hits = new List<SearchHit>();
        foreach (var row in _data.Rows)
        {
            if (!terms.All(t => row.Any(c => c?.Contains(t, StringComparison.OrdinalIgnoreCase) == true))) continue;
            var display = string.Join("  ·  ", row.Where(c => !string.IsNullOrWhiteSpace(c)).Take(3));
            hits.Add(new SearchHit(display, row));
            // Scanning stops at the 25th hit, so a count of 25 means there may be more rows that
            // match.
            if (hits.Count >= 25) break;
        }
        SearchResults.ItemsSource = hits;
        SearchResults.Visibility = hits.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SearchStatus.Text = hits.Count switch
        {
            0 => "No match in the loaded list — a walk-up? Type their details below; printing adds them to the register.",
            1 => "1 match — filled in. Enter (or a scanner’s Enter) prints.",
            >= 25 => "Showing the first 25 matches — keep typing to narrow.",
            _ => $"{hits.Count} matches — click one to fill the fields.",
        };
        // Setting the selection raises SelectionChanged, so SearchResult_Selected fills the boxes.
        // Typing on to zero or several matches then wipes those values instead of leaving one
        // attendee's details in place for a walk-up.
        if (hits.Count == 1)
        {
            SearchResults.SelectedItem = hits[0];   // fills, ready for the next Enter/scan
            _autoFilledFromSearch = true;
        }
        else if (_autoFilledFromSearch)
        {
            foreach (var (_, box) in _fields) box.Clear();  // was auto-filled; now a new/walk-up visitor
            _autoFilledFromSearch = false;
        }
    }

    /// <summary>Enter (incl. a USB/serial scanner's terminator) in the search box:
    /// when exactly one attendee matches, print them straight away (an "Enter" on a
    /// nonsense query must NOT trigger a blank print).</summary>
    void SearchBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter only prints when the last search produced exactly one hit; after a short query the
        // ItemsSource is null, so the type test fails then too.
        if (SearchResults.ItemsSource is not List<SearchHit> hits || hits.Count != 1) return;
        e.Handled = true;
        // The key event is passed as the routed args; Print_Click uses them only to pass them on
        // to ClearPhoto_Click.
        Print_Click(sender, e);
        // Clearing raises Search_TextChanged with an empty query, which hides the results and
        // returns before its clearing branch, so the flag is reset here explicitly.
        SearchBox.Clear();
        _autoFilledFromSearch = false;      // attendee checks in on printing
        SearchBox.Focus();                  // next scan goes straight to the box
    }

    void SearchResult_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (_data is null || (SearchResults.SelectedItem as SearchHit) is not { } hit) return;
        foreach (var (field, box) in _fields)
        {
            // Columns are matched to field names trimmed and case-insensitively. A field with no
            // matching column, or a row too short to reach it, leaves that box unchanged rather
            // than blanking it.
            int i = Array.FindIndex(_data.Columns, c => string.Equals(c?.Trim(), field, StringComparison.OrdinalIgnoreCase));
            if (i >= 0 && i < hit.Row.Length) box.Text = hit.Row[i] ?? "";
        }
        SearchStatus.Text = "Fields filled — check, add the photo if needed, and Print.";
    }

    /// <summary>
    /// ToString supplies the list entry text, since a ListBox without an item template shows each
    /// item by its string form.
    /// </summary>
    sealed record SearchHit(string Display, string[] Row)
    {
        public override string ToString() => Display;
    }

    /// <summary>
    /// Only non-URL paths ending in .csv or .txt count; any other source gets the session register
    /// instead.
    /// </summary>
    static bool IsLocalCsv(DataSource d) =>
        !DataSource.IsUrl(d.FilePath) && (d.FilePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                                          || d.FilePath.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Names come from element bindings and from {token} placeholders in text and barcode values;
    /// each distinct name becomes a label plus a text box.
    /// </summary>
    void BuildFields()
    {
        // Wanted fields: every binding and every {token} in the template.
        var wanted = new List<string>();
        void Add(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // Names are trimmed and de-duplicated case-insensitively, so Name and name share one
            // box. The three built-in names are matched case-sensitively.
            if (name is "Counter" or "Date" or "Time") return;   // auto-filled by the renderer
            if (!wanted.Contains(name, StringComparer.OrdinalIgnoreCase)) wanted.Add(name);
        }
        foreach (var el in _template.Elements)
        {
            if (el is TextElement t)
            {
                Add(t.Binding);
                // The pattern takes the text between a brace pair that holds no other brace, so
                // "Hi {First} {Last}" yields First and Last.
                foreach (Match m in Regex.Matches(t.Text ?? "", @"\{([^{}]+)\}")) Add(m.Groups[1].Value);
            }
            else if (el is BarcodeElement b)
            {
                Add(b.Binding);
                foreach (Match m in Regex.Matches(b.Value ?? "", @"\{([^{}]+)\}")) Add(m.Groups[1].Value);
            }
        }

        // Attendance order first: fill from the CSV's header sequence, then any
        // leftover wanted names.
        if (_data is { } d)
        {
            // Example: wanted Name, Company, Ticket with CSV columns Email, Company, Name gives
            // Company, Name, Ticket. Matched names take the CSV header's spelling, trimmed as
            // DataSource trims it.
            var ordered = d.Columns.Select(c => c.Trim()).Where(c => wanted.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
            ordered.AddRange(wanted.Where(w => !ordered.Contains(w, StringComparer.OrdinalIgnoreCase)));
            wanted = ordered;
        }
        // With no fields, the merge is null in both preview and print, so the badge comes out as
        // designed.
        if (wanted.Count == 0)
        {
            FieldsPanel.Children.Add(new TextBlock
            {
                Text = "This badge template has no data bindings or {tokens} — nothing to type. Print produces the badge as designed.",
                TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray,
            });
            return;
        }

        foreach (var field in wanted)
        {
            FieldsPanel.Children.Add(new TextBlock { Text = field, Margin = new Thickness(0, 6, 0, 2) });
            var box = new TextBox { Padding = new Thickness(6, 4, 6, 4) };
            // Every keystroke re-renders the preview, and so does every fill or clear done in
            // code.
            box.TextChanged += (_, _) => RefreshPreview();
            FieldsPanel.Children.Add(box);
            _fields.Add((field, box));
        }
        // Keyboard wedges arrive as typed text + Enter: focus the first field on load
        // so a scanner works without a mouse click.
        if (_fields.Count > 0)
            _fields[0].Box.Loaded += (_, _) => _fields[0].Box.Focus();
        // Initial render, so the preview shows the unfilled badge before anything is typed.
        RefreshPreview();
    }

    /// <summary>Render the badge at 150 DPI from the current fields into the preview
    /// image (bounded to the template's physical size — roll media can be yards long
    /// and must not allocate that at working DPI).</summary>
    void RefreshPreview()
    {
        // Saved element state for the photo swap; the finally block puts it back even if rendering
        // throws or returns early.
        string? savedPath = null, savedB64 = null, savedPdf = null;
        bool hadHidden = false, overridden = false;
        try
        {
            var table = new RecordTable();
            var row = new RecordRow();
            foreach (var (field, box) in _fields)
            {
                table.Columns.Add(field);
                row.Values.Add(box.Text ?? "");
            }
            table.Rows.Add(row);
            // The counter override is the template's current start, so the preview shows the
            // number the next print will use.
            var merge = table.Columns.Count == 0 ? null : MergeContext.FromRow(table, 0, counterOverride: _template.CounterStart);

            // Photo override is preview-only: restore the element's own image
            // afterwards so the template stays as designed.
            if (_photoTarget is not null && _photoBytes is not null)
            {
                savedPath = _photoTarget.SourcePath;
                savedB64 = _photoTarget.ImageData;
                savedPdf = _photoTarget.PdfData;
                hadHidden = _photoTarget.Hidden;
                _photoTarget.SourcePath = "";
                _photoTarget.ImageData = Convert.ToBase64String(_photoBytes);
                _photoTarget.PdfData = null;
                _photoTarget.Hidden = false;
                overridden = true;
            }

            var dipW = Units.MmToDiu(_template.Media.WidthMm);
            var dipH = Units.MmToDiu(_template.Media.HeightMm);
            // Example: a converted width of 384 gives 384 × 150 / 96 = 600 pixels. Ceiling rounds
            // partial pixels up, and Math.Max keeps a zero-size medium at one pixel.
            int w = Math.Max(1, (int)Math.Ceiling(dipW * 150 / 96.0));
            int h = Math.Max(1, (int)Math.Ceiling(dipH * 150 / 96.0));
            // 4000 pixels at 150 DPI is 2560 units at 96 per inch; anything larger leaves the
            // preview empty, while the finally block still restores the photo.
            if (w > 4000 || h > 4000)                         // tall roll: skip, never OOM
            {
                BadgePreview.Source = null;
                return;
            }

            var visual = new DrawingVisual();
            using (var ctx = visual.RenderOpen())
                LabelRenderer.RenderLabel(ctx, _template, merge);
            var bmp = new RenderTargetBitmap(w, h, 150, 150, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            BadgePreview.Source = bmp;
        }
        catch
        {
            BadgePreview.Source = null;       // never let a preview hiccup block printing
        }
        finally
        {
            if (overridden && _photoTarget is not null)
            {
                _photoTarget.ImageData = savedB64;
                _photoTarget.SourcePath = savedPath ?? "";
                _photoTarget.PdfData = savedPdf;
                _photoTarget.Hidden = hadHidden;
            }
        }
    }

    // ------------------------------------------------------------ photo

    async void CapturePhoto_Click(object sender, RoutedEventArgs e)
    {
        // Hold Shift for a one-off manual capture instead of the automatic one.
        bool forceManual = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // A null result means nothing was captured, and the current photo is kept.
        var raw = await CameraCapture.TryCaptureJpegAsync(this, forceManual);
        if (raw is not null) SetPhoto(raw);
    }

    void BrowsePhoto_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
        };
        if (dlg.ShowDialog(this) == true)
        {
            // On a read error the message is shown and the previous photo stays; only the file's
            // bytes are kept, not its path.
            try { SetPhoto(File.ReadAllBytes(dlg.FileName)); }
            catch (Exception ex) { MessageBox.Show(this, "Could not read the image.\n\n" + ex.Message, "Browse photo", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }

    /// <summary>
    /// Also called after each print, to reset the photo for the next visitor.
    /// </summary>
    void ClearPhoto_Click(object sender, RoutedEventArgs e)
    {
        _photoBytes = null;
        PhotoPreview.Source = null;
        RefreshPreview();
    }

    /// <summary>The picked/captured photo becomes the "current photo" for the badge:
    /// decode once to thumbnail + bytes; the badge renders exactly that one image.</summary>
    void SetPhoto(byte[] bytes)
    {
        var bmp = new BitmapImage();
        using (var ms = new MemoryStream(bytes))
        {
            bmp.BeginInit();
            // OnLoad decodes the whole stream during EndInit, which lets the memory stream be
            // disposed right after.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
        }
        bmp.Freeze();
        // Kept only once they decode, so bytes that are not an image leave the previous photo.
        _photoBytes = bytes;
        PhotoPreview.Source = bmp;
        RefreshPreview();
    }

    // ------------------------------------------------------------ print / register

    void Print_Click(object sender, RoutedEventArgs e)
    {
        // The typed values go through a one-row temp CSV, removed again on every exit path.
        string? tempCsv = null;
        // Same save-and-restore pattern as RefreshPreview: the template's image element differs
        // from its design only between the swap below and the finally block.
        string? savedPath = null, savedB64 = null, savedPdf = null;
        bool hadHidden = false, overridden = false;
        try
        {
            var columns = _fields.Select(f => f.Field).ToArray();
            var values = _fields.Select(f => f.Box.Text ?? "").ToArray();
            MergeContext? merge = null;
            if (columns.Length > 0)
            {
                // A GUID in the name keeps this temp file from colliding with others in the shared
                // temp folder.
                tempCsv = Path.Combine(Path.GetTempPath(), $"bratedex_frontdesk_{Guid.NewGuid():N}.csv");
                // Both lines go through CsvLine, so commas, quotes or line breaks typed into a
                // field stay inside one cell when DataSource reads the file back.
                File.WriteAllText(tempCsv, CsvLine(columns) + "\r\n" + CsvLine(values) + "\r\n", Encoding.UTF8);
                // Counter is the current start, so a template starting at 100 prints 100 on this
                // badge.
                merge = new MergeContext { Data = DataSource.Load(tempCsv), RowIndex = 0, Counter = _template.CounterStart, CounterPadding = _template.CounterPadding };
            }

            // One-off photo: swapped into the portrait element for this print only
            // and restored below, so the template keeps its own image.
            if (_photoTarget is not null && _photoBytes is not null)
            {
                savedB64 = _photoTarget.ImageData;
                savedPath = _photoTarget.SourcePath;
                savedPdf = _photoTarget.PdfData;
                hadHidden = _photoTarget.Hidden;
                _photoTarget.SourcePath = "";
                _photoTarget.ImageData = Convert.ToBase64String(_photoBytes);
                _photoTarget.PdfData = null;
                _photoTarget.Hidden = false;
                overridden = true;
            }

            // One copy per click. If this throws, the counter advance and the register entry are
            // skipped and the catch reports the error.
            PrintService.Print(_template, 1, merge, jobName: "Front Desk");

            // The counter advances per printed badge, shared with the designer's
            // state — its fields refresh via the event.
            if (MergeContext.UsesCounter(_template))
                _template.CounterStart += _template.CounterStep;
            // Example: with start 100 and step 1, the badge shows 100 and the event reports 101,
            // the value for the next visitor. The event fires whether or not the template uses a
            // counter.
            BadgePrinted?.Invoke(_template.CounterStart);

            AppendRegister(values);
            // Newest first. The values Ann, blank, Acme show as the time then Ann · Acme; if every
            // value is empty, the entry reads (badge).
            RegisterList.Items.Insert(0, $"{DateTime.Now:HH:mm}  {string.Join(" · ", values.Where(v => v.Length > 0).DefaultIfEmpty("(badge)"))}");

            // Next visitor: empty fields, no photo, cursor back to the first field.
            foreach (var (_, box) in _fields) box.Clear();
            ClearPhoto_Click(sender, e);
            if (_fields.Count > 0) _fields[0].Box.Focus();
            StatusText.Text = $"Printed {DateTime.Now:HH:mm} — ready for the next visitor.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Printing failed.\n\n" + ex.Message, "Front Desk",
                            MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (overridden && _photoTarget is not null)
            {
                _photoTarget.SourcePath = savedPath;
                _photoTarget.ImageData = savedB64;
                _photoTarget.PdfData = savedPdf;
                _photoTarget.Hidden = hadHidden;
            }
            if (tempCsv is not null) try { File.Delete(tempCsv); } catch { }
        }
    }

    /// <summary>RFC 4180-minimal quoting: wrap only when the value needs it.</summary>
    static string CsvLine(IEnumerable<string> fields) =>
        string.Join(",", fields.Select(f => f.Contains(',') || f.Contains('"') || f.Contains('\n') || f.Contains('\r')
                                            ? "\"" + f.Replace("\"", "\"\"") + "\""
                                            : f));

    void AppendRegister(string[] values)
    {
        // The session copy is added first, so a visitor is never missing from Save register even
        // when the file append below throws.
        _sessionRegister.Add(values);
        if (_data is null || !IsLocalCsv(_data)) return;
        try
        {
            // Row in the CSV's own column order; fields it doesn't name are left blank.
            var byName = _fields.Select((f, i) => (f.Field, values[i]))
                                .ToDictionary(x => x.Field, x => x.Item2, StringComparer.OrdinalIgnoreCase);
            // Fields absent from the CSV header are not written to the file, and CSV columns with
            // no field get an empty cell. Field names are unique case-insensitively, so building
            // the dictionary cannot hit a duplicate key.
            var line = CsvLine(_data.Columns.Select(c => byName.TryGetValue(c.Trim(), out var v) ? v : ""));
            var csvRow = line + "\r\n";

            // The shared retry loop rides out a transient lock (backup/antivirus).
            AppendLineShared(_data.FilePath, csvRow);
            RegisterAppended?.Invoke();   // MainWindow reloads its grid + combo
        }
        catch (Exception ex)
        {
            // Showing the save button here lets the operator keep the full session, even though a
            // CSV target normally hides it.
            StatusText.Text = "Badge printed; register append failed (" + ex.Message + ") — kept in session.";
            SaveRegisterButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Append one line to a (possibly shared) CSV with bounded
    /// retry/delay instead of failing on the first transient
    /// sharing-violation (Excel/backup on the registration machine).</summary>
    static void AppendLineShared(string path, string line)
    {
        // Synchronous on the UI thread; at most 6 tries with short jittered waits.
        var bytes = Encoding.UTF8.GetBytes(line);
        var rand = new Random();
        // Attempts 1 to 5 catch an IOException and wait 80 to 299 ms (80 plus 0 to 219). The sixth
        // failure, or any other exception type, reaches AppendRegister's catch.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // Append mode writes at the end of the file, so existing rows are never
                // overwritten; FileShare.Read lets other readers keep the file open meanwhile.
                // A last line without its line break gets one first, so the new row starts a line
                // of its own.
                var lineBreak = File.ReadAllBytes(path) is [.., var last] && last != (byte)'\n' ? "\r\n"u8.ToArray() : [];
                using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                fs.Write(lineBreak);
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush();
                return;
            }
            catch (IOException) when (attempt < 6)
            {
                // locked by Excel / a sync client / a backup — transient
                System.Threading.Thread.Sleep(80 + rand.Next(220));
            }
        }
    }

    void SaveRegister_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is written and no dialog opens until at least one badge has been printed.
        if (_sessionRegister.Count == 0)
        {
            MessageBox.Show(this, "No visitors in this session yet.", "Save register", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"VisitorRegister_{DateTime.Now:yyyy-MM-dd}.csv",
        };
        if (dlg.ShowDialog(this) != true) return;
        var sb = new StringBuilder();
        // The header is the field names in _fields order, matching how each register row was
        // built, not the data file's columns.
        sb.AppendLine(CsvLine(_fields.Select(f => f.Field)));
        foreach (var row in _sessionRegister) sb.AppendLine(CsvLine(row));
        // Replaces any file at the chosen path with the header and every session row. The session
        // list is kept, so saving again writes the same rows plus any printed since, or after a
        // failed write to another file.
        try { File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8); }
        catch (Exception ex) { MessageBox.Show(this, "Could not save the register.\n\n" + ex.Message, "Save register", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        StatusText.Text = $"Register saved — {_sessionRegister.Count} visitor(s).";
    }

}
