/*
 * Builds printer code for the chosen records of a label template and keeps the preview, warnings
 * and summary in step with every option change. Regenerate is the hub: the option handlers, the
 * target switch and the counter advance all lead into it, and it rewrites _result and _payload,
 * which saving, sending and the pre-send check then read. Output goes either over TCP to a host
 * and port or as raw bytes to a Windows print queue. Reading back and applying stored media
 * settings use only the TCP path. After a successful save or send, the template's counter start
 * moves on and the preview is rebuilt, so the next export continues the numbering.
 */
using System.IO;
using System.Text;
using System.Windows;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;
using Bratedex.PrinterControl;

namespace Bratedex.LabelStudio;

public partial class ZplExportWindow : Window
{
    readonly LabelTemplate _template;
    readonly DataSource? _data;
    readonly int _previewRow;
    /// <summary>
    /// Holds the last export from Regenerate. It stays null until the first pass that gets past
    /// Regenerate's guard, which is why the button handlers return early on null.
    /// </summary>
    ZplExporter.Result? _result;
    /// <summary>
    /// Holds exactly the text shown in the preview and written or sent: the export output, with the
    /// job settings block in front when that option is on.
    /// </summary>
    string _payload = "";

    // Checking before every small iterative run is noise; a bulk run is when a surprise empty hopper is
    // expensive. 25 is an operator decision, not a mathematical one.
    const int ConsumablesCheckThreshold = 25;

    // Matches the other shells' amber threshold rather than inventing a new one here; the ColorWorks
    // range check uses its own separately-sourced figures.
    const int LowLevelPercent = 20;

    /// <summary>
    /// The copies argument only seeds the Copies box, raised to at least 1. Regenerate reads the
    /// box back and clamps it to 1–999.
    /// </summary>
    public ZplExportWindow(LabelTemplate template, DataSource? data, int previewRow, int copies)
    {
        // The fields are assigned before InitializeComponent, so they are already set whichever
        // handler the XAML load raises first.
        _template = template;
        _data = data;
        _previewRow = previewRow;
        InitializeComponent();
        // ColorWorks Edition ships one resolution: hide the other choices entirely so no stale choice
        // routes around the clamp, rather than leaving an active-looking 200/300 pair.
        if (!Licensing.StudioLicense.Current.AllPrinterFeatures)
        {
            // The loop walks backwards so RemoveAt never shifts an item that is still to be
            // visited. Every item whose Tag is not "200" is dropped.
            for (int i = DpiCombo.Items.Count - 1; i >= 0; i--)
            {
                if (DpiCombo.Items[i] is System.Windows.Controls.ComboBoxItem item && item.Tag is string tag && tag != "200")
                    DpiCombo.Items.RemoveAt(i);
            }
            // Index 0 is now the only item, the 200 dpi one, so SelectedDpi returns 200. Disabling
            // the combo keeps that selection fixed.
            DpiCombo.SelectedIndex = 0;
            DpiCombo.IsEnabled = false;
            DpiCombo.ToolTip = "ColorWorks Edition — ZPL is generated on the 200 dpi ColorWorks grid.";
        }
        CopiesBox.Text = Math.Max(1, copies).ToString();
        // Without a data source there are no rows to iterate, so "All records" is disabled.
        // Regenerate still checks _data for null separately.
        ScopeAll.IsEnabled = data != null;
        Regenerate();
    }

    void Option_Changed(object sender, RoutedEventArgs e) => Regenerate();

    /// <summary>
    /// Reads the selected item's Tag. The null-conditional covers calls made while the XAML is
    /// loading, and a missing or non-numeric tag falls back to 200.
    /// </summary>
    int SelectedDpi() => DpiCombo?.SelectedItem is System.Windows.Controls.ComboBoxItem item &&
                         item.Tag is string tag && int.TryParse(tag, out var dpi) ? dpi : 200;

    void Regenerate()
    {
        // Loading the XAML raises SelectionChanged and Checked while later-declared controls are
        // still null. ZplBox is declared last, so this guard turns those early calls into no-ops
        // until the constructor's own Regenerate call.
        if (ZplBox == null) return;

        // Unparsable text gives 1, and parsed values are clamped: "0" becomes 1 and "5000" becomes
        // 999.
        int copies = int.TryParse(CopiesBox.Text, out var c) ? Math.Clamp(c, 1, 999) : 1;
        bool all = ScopeAll.IsSelected && _data != null;
        // In current-record mode, first and last are the same row, and a negative preview row
        // becomes 0. In all-records mode, 40 rows give the range 0..39.
        int first = all ? 0 : Math.Max(0, _previewRow);
        int last = all ? _data!.Rows.Count - 1 : first;
        int dpi = SelectedDpi();

        _result = ZplExporter.Export(_template, _data, first, last, copies, dpi);

        // The job settings block is a ColorWorks-firmware mechanism (its ^S( settings), only meaningful
        // at 200 dpi where width/length pins that stock to this template's exact dimensions. At 300/600
        // it would be stock-blind — there is no reliable way to pin the same physical droplets to a
        // higher grid from ZPL alone — so it's offered only where it's valid rather than letting a
        // checkbox appear active and silently apply nothing.
        bool settingsApplicable = dpi == 200;
        // These are recomputed on every pass, so moving away from 200 dpi greys out both controls.
        // The checkbox keeps its checked state for when 200 dpi is chosen again.
        SettingsCheck.IsEnabled = settingsApplicable;
        QualityCombo.IsEnabled = settingsApplicable && SettingsCheck.IsChecked == true;

        // The payload restarts from the plain export on every pass, so a settings block from an
        // earlier pass never remains after the option is turned off.
        _payload = _result.Zpl;
        if (settingsApplicable && SettingsCheck.IsChecked == true)
        {
            // A gap or left offset of zero or less is passed as null rather than 0. Quality index
            // 0 ("Printer default") maps to null, and indices 1–5 follow the combo's item order,
            // so reordering those XAML items changes the mapping.
            var settings = new JobSettings
            {
                ZplGridDpi = 200,
                WidthMm = _template.Media.WidthMm,
                LengthMm = _template.Media.HeightMm,
                GapBetweenLabelsMm = _template.Media.GapMm > 0 ? _template.Media.GapMm : null,
                LeftGapMm = _template.Media.LeftOffsetMm > 0 ? _template.Media.LeftOffsetMm : null,
                Quality = QualityCombo.SelectedIndex switch
                {
                    1 => PrintQuality.MaxSpeed,
                    2 => PrintQuality.Speed,
                    3 => PrintQuality.Normal,
                    4 => PrintQuality.Quality,
                    5 => PrintQuality.MaxQuality,
                    _ => (PrintQuality?)null
                }
            };
            // The settings block is placed ahead of the export text, so it comes before every
            // label in the payload.
            _payload = EscLabel.BuildJobSettingsBlock(settings) + _result.Zpl;
            // Range-check against the target model's datasheet: the user's Settings-tab target printer
            // when set, else the direct-queue model hint, else the default model. Validated against the
            // actual media form as well, not the form the block will switch it to: a CONTINUOUS request
            // is still validated against the pre-block DIE_CUT_LABEL the printer is left in at job start.
            var model = EscLabel.InferModel(AppSettings.Current.TargetPrinter) ??
                        (IsQueueTarget ? EscLabel.InferModel(QueueBox?.Text) : null) ??
                        default(PrinterModel);
            // Each warning is added to the export's own warning list, so it appears in
            // WarningsText alongside the export warnings. The model name is printed with "CW_"
            // turned into "CW-".
            foreach (var warning in EscLabel.ValidateJobSettings(settings, PrinterControlMediaForm(), model))
                _result.Warnings.Add(warning + $" [checked against {model.ToString().Replace("CW_", "CW-")} ranges]");
        }

        ZplBox.Text = _payload;
        // The warnings become a bullet list with one warning per line. With no warnings, the text
        // is empty.
        WarningsText.Text = _result.Warnings.Count == 0 ? "" : "• " + string.Join("\n• ", _result.Warnings);
        // The figure shown is NextCounter minus one step, which is the last value used. For
        // example, if NextCounter is 105 with a step of 1, the summary reads "runs to 104".
        SummaryText.Text = $"{_result.LabelCount} label{(_result.LabelCount == 1 ? "" : "s")} at {dpi} dpi" +
            (MergeContext.UsesCounter(_template) ? $" — counter runs to {_result.NextCounter - _template.CounterStep}" : "");
    }

    /// <summary>
    /// This fixed value is used only to validate the job settings. ExpectedForm, by contrast,
    /// follows the template's own label type.
    /// </summary>
    MediaForm PrinterControlMediaForm() => MediaForm.DieCutLabel; // ZPL V1 is die-cut only

    /// <summary>The Settings tab's target-printer vocabulary (AppSettings.TargetPrinter) mapped onto the
    /// same PrinterModel values this dialog's Read/Apply buttons use for the connected printer.</summary>
    static PrinterModel? ModelFromSetting(string? setting) => setting switch
    {
        "CW-C4000Ae" => PrinterModel.CW_C4000,
        "CW-C6000e"  => PrinterModel.CW_C6000,
        "CW-C6500e"  => PrinterModel.CW_C6500,
        "CW-C8000Ae" => PrinterModel.CW_C8000,
        _ => null
    };

    void Save_Click(object sender, RoutedEventArgs e)
    {
        // There is nothing to write until an export exists.
        if (_result == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "ZPL file (*.zpl)|*.zpl|Text file (*.txt)|*.txt|All files (*.*)|*.*",
            DefaultExt = ".zpl",
            FileName = string.IsNullOrWhiteSpace(_template.Name) ? "label" : _template.Name
        };
        if (dlg.ShowDialog(this) != true) return;
        // The counter advances only after the write returns. If writing throws, the error is shown
        // and the counter stays where it was.
        try { File.WriteAllText(dlg.FileName, _payload); AdvanceCounterIfUsed(); }
        catch (Exception ex) { MessageBox.Show(this, "Could not save the ZPL file.\n\n" + ex.Message, "Export ZPL", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Index 1 is the print queue entry. The null-conditional lets Regenerate call this while the
    /// XAML is still loading.
    /// </summary>
    bool IsQueueTarget => TargetCombo?.SelectedIndex == 1;

    void Target_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged fires during XAML load, before HostBox and QueueBox exist.
        if (HostBox == null || QueueBox == null) return;
        bool queue = IsQueueTarget;
        HostBox.Visibility = queue ? Visibility.Collapsed : Visibility.Visible;
        QueueBox.Visibility = queue ? Visibility.Visible : Visibility.Collapsed;
        PortBox.IsEnabled = !queue;
        if (ReadPrinterButton != null)
        {
            ReadPrinterButton.IsEnabled = !queue;
            ReadPrinterButton.ToolTip = queue ? "Reading settings back needs the network transport — the Windows spooler is one-way." : null;
        }
        if (ApplySettingsButton != null)
        {
            ApplySettingsButton.IsEnabled = !queue;
            ApplySettingsButton.ToolTip = queue ? "Applying stored settings needs the network transport — the Windows spooler is one-way." : null;
        }
        // The queue list is filled once, the first time the queue target is chosen. Because the
        // combo is editable, a typed queue name still works.
        if (queue && QueueBox.Items.Count == 0)
            QueueBox.ItemsSource = RawPrinterQueue.ListQueues();
        // Regenerating re-runs validation, which uses the queue name as a model hint when the
        // queue target is active.
        if (_result != null) Regenerate();
    }

    void Send_Click(object sender, RoutedEventArgs e)
    {
        if (_result == null) return;

        if (IsQueueTarget)
        {
            // Uses the combo's Text, so both a picked name and a typed name are accepted.
            string queueName = (QueueBox.Text ?? "").Trim();
            if (queueName.Length == 0)
            {
                MessageBox.Show(this, "Choose the Windows print queue of the USB-connected printer.", "Export ZPL", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // The payload is encoded as UTF-8 bytes before it is handed to the queue.
                RawPrinterQueue.Send(queueName, Encoding.UTF8.GetBytes(_payload), "QuateTo ZPL");
                // The counter moves first, since its regeneration rewrites the summary.
                AdvanceCounterIfUsed();
                SummaryText.Text = $"Sent {_result.LabelCount} label{(_result.LabelCount == 1 ? "" : "s")} to print queue \"{queueName}\".";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Could not send to print queue \"{queueName}\".\n\n" + ex.Message, "Export ZPL", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Queue sends return here, so the TCP path below, including its consumables check,
            // never runs for them.
            return;
        }

        string host = HostBox.Text.Trim();
        if (host.Length == 0) { MessageBox.Show(this, "Enter the printer or Label Agent IP address / hostname.", "Export ZPL", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // An unparsable port falls back to 9100, the same value the Port box starts with.
        int port = int.TryParse(PortBox.Text, out var p) ? p : RawPrinterClient.DefaultPort;

        // Consumables, as-found — check before a large iterative send only, not every run: that would
        // make routine previews unusably noisy, whereas an empty cartridge is a cost paid on a big run,
        // not a 5-label test.
        if (_result.LabelCount >= ConsumablesCheckThreshold && !PreSendConsumablesOk(host, port, _result.LabelCount)) return;

        // This point is reached when the check was skipped for a run under the threshold, found
        // nothing low, failed, or the operator chose to continue.
        try
        {
            RawPrinterClient.Send(host, port, _payload, 5000);
            // The counter moves on only after Send returns without throwing, and before the
            // summary is written, since its regeneration rewrites the summary.
            AdvanceCounterIfUsed();
            SummaryText.Text = $"Sent {_result.LabelCount} label{(_result.LabelCount == 1 ? "" : "s")} to {host}:{port}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not send to {host}:{port}.\n\n{ex.Message}", "Export ZPL", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void ReadPrinter_Click(object sender, RoutedEventArgs e)
    {
        string host = HostBox.Text.Trim();
        if (host.Length == 0) { MessageBox.Show(this, "Enter the printer or Label Agent IP address / hostname first.", "Read printer settings", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        int port = int.TryParse(PortBox.Text, out var p) ? p : RawPrinterClient.DefaultPort;

        try
        {
            var client = new PrinterSettingsClient(host, port, timeoutMs: 5000);
            // Adds the ink-level and maintenance-box queries to the standard set so the report can
            // flag low consumables. The result is keyed by response, which lets
            // BuildComparisonReport sort each entry into a branch.
            var settings = client.QuerySettings(EscLabel.Query.StandardSet.Concat(new[] { "~H(QIQ", "~H(QMN" }).ToArray());
            // An empty dictionary is reported as "no answer" rather than as an error. Connection
            // or read failures go to the catch below instead.
            string report = settings.Count == 0
                ? "No settings responses received — the device may not support ~H(C acquisition on this port (e.g. a non-ColorWorks device), or responses were routed elsewhere."
                : BuildComparisonReport(settings);
            MessageBox.Show(this, $"Printer at {host}:{port} reports:\n\n{report}", "Read printer settings", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not read from {host}:{port}.\n\n{ex.Message}", "Read printer settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Echo printer readback against what this template's media says: the only cross-check
    /// between the project record and what the firmware actually holds.</summary>
    string BuildComparisonReport(System.Collections.Generic.Dictionary<string, string> settings)
    {
        var lines = new System.Collections.Generic.List<string>();
        foreach (var pair in settings)
        {
            // Every entry is first described in plain words, and the branches below compare that
            // text with text built from the template.
            string plain = EscLabel.DescribeResponse(pair.Key, pair.Value);
            // The key is trimmed and upper-cased only for matching. The report still prints the
            // original key.
            string key = pair.Key.Trim().ToUpperInvariant();
            if (key == "CLM,F")
            {
                // The comparison is textual and case-insensitive. A match is reported only if
                // DescribeMedia produces the same wording that DescribeResponse returns.
                string expected = DescribeMedia(ExpectedForm());
                lines.Add(string.Equals(plain, expected, StringComparison.OrdinalIgnoreCase)
                    ? $"{pair.Key}: {plain}  — MATCHES the template"
                    : $"{pair.Key}: {plain}  — MISMATCH: the template implies {expected}");
            }
            else if (key == "CLM,D")
            {
                // A detection difference is reported as CHECK rather than MISMATCH. For a die-cut
                // template the expected value is gap detection, and the note points out that
                // black-mark stock would legitimately differ.
                string expected = DescribeDetection(ExpectedDetection());
                lines.Add(string.Equals(plain, expected, StringComparison.OrdinalIgnoreCase)
                    ? $"{pair.Key}: {plain}  — MATCHES the template"
                    : $"{pair.Key}: {plain}  — CHECK: the template implies {expected}" +
                      (ExpectedDetection() == MediaDetection.Gap ? " (black-mark stock differs)" : ""));
            }
            else if (key.StartsWith("QIQ") || key.StartsWith("QMN") || key.StartsWith("IMM"))
            {
                // Ink levels, the maintenance box and ink type are decoded by DescribeConsumable
                // rather than by DescribeResponse's text.
                var (label, display, low) = DescribeConsumable(pair.Key, pair.Value);
                lines.Add($"{label}: {display}" + (low ? "  — LOW: verify on the printer panel before a long run" : ""));
            }
            else
            {
                // Unrecognised keys are still listed, together with their raw values, so unknown
                // responses stay visible.
                lines.Add($"{pair.Key}: {plain}  (raw {pair.Value})");
            }
        }
        // A blank line separates the per-key entries from the closing note.
        lines.Add("");
        lines.Add("Width, length, gap, offset, coating and quality travel with each job when “Prepend ColorWorks job settings” is on — compare those in the template itself.");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Only a LabelType of "Continuous", in any case, counts as continuous. Every other value,
    /// including null or empty, maps to die-cut.
    /// </summary>
    MediaForm ExpectedForm() =>
        string.Equals(_template.Media.LabelType, "Continuous", StringComparison.OrdinalIgnoreCase)
            ? MediaForm.ContinuousLabel
            : MediaForm.DieCutLabel;

    /// <summary>
    /// Continuous maps to no mark and die-cut maps to gap. This value is both the report's
    /// expectation and the Apply dialogue's default choice.
    /// </summary>
    MediaDetection ExpectedDetection() =>
        ExpectedForm() == MediaForm.ContinuousLabel ? MediaDetection.NoMark : MediaDetection.Gap;

    static string DescribeMedia(MediaForm f) => f == MediaForm.ContinuousLabel ? "Continuous label" : "Die-cut label";

    /// <summary>
    /// Any value other than the three named ones, NoMark included, is shown as "No detection".
    /// </summary>
    static string DescribeDetection(MediaDetection d) => d switch
    {
        MediaDetection.Gap => "Gap detection",
        MediaDetection.BlackMark => "Black mark detection",
        MediaDetection.TagHole => "Tag hole detection",
        _ => "No detection"
    };

    /// <summary>Decodes an ink-level, maintenance-box or ink-type response into a label, a display text
    /// and whether any ink level is at or below the low threshold.</summary>
    static (string Label, string Display, bool Low) DescribeConsumable(string key, string value)
    {
        string k = key.Trim().ToUpperInvariant();
        // Only the key's prefix decides the kind: QIQ means ink levels, QMN means maintenance box,
        // and anything else means ink type.
        string kind = k.StartsWith("QIQ") ? "Ink levels" : k.StartsWith("QMN") ? "Maintenance box" : "Ink type";
        // When the key carries data after a comma, that data is joined in front of the value. For
        // example, key "QIQ,80" with value "15,60" gives "80,15,60". A key without a comma uses
        // the value alone.
        string rest = k.Length > 3 && key.Contains(',') ? key[(key.IndexOf(',') + 1)..] + "," + value : value;

        // Ink type is text, so it is returned as it is and never flagged low.
        if (kind == "Ink type") return (kind, rest, false);

        var values = new System.Collections.Generic.List<int>();
        // Only integer parts within 0–100 are kept. For example, "80,x,150,15" keeps 80 and 15.
        foreach (var part in rest.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (int.TryParse(part, out var n) && n is >= 0 and <= 100) values.Add(n);
        if (values.Count == 0) return (kind, rest + "  (raw — format not recognised; no level check applied)", false);

        // Only ink levels can be flagged low, so a maintenance-box reading of 10 is shown but not
        // flagged. With the threshold at 20, a level of exactly 20 counts as low.
        bool low = kind == "Ink levels" && values.Any(l => l <= LowLevelPercent);
        // Levels are displayed as percentages, for example "80% · 15%".
        return (kind, string.Join(" · ", values.Select(l => l + "%")), low);
    }

    /// <summary>Returns true to proceed with the send. A read-back failure here is advisory: the whole
    /// point is to offer the operator a choice before a long job, not to silently hard-block a port
    /// that might just not answer the query exactly as assumed.</summary>
    bool PreSendConsumablesOk(string host, int port, int labelCount)
    {
        try
        {
            // Only the two consumable queries are sent, with half the timeout the other read-back
            // calls use.
            var settings = new PrinterSettingsClient(host, port, timeoutMs: 2500).QuerySettings(new[] { "~H(QIQ", "~H(QMN" });
            // Each response is decoded with DescribeConsumable, and only entries flagged low are
            // kept for the prompt.
            var low = settings.Select(kv => DescribeConsumable(kv.Key, kv.Value)).Where(c => c.Low).Select(c => $"{c.Label}: {c.Display}").ToList();
            // If nothing is low, or the printer gave no answers, the send goes ahead without
            // asking.
            if (low.Count == 0) return true;

            var result = MessageBox.Show(this,
                $"Before sending {labelCount} labels, the printer at {host} reports:\n\n" +
                string.Join("\n", low) +
                $"\n\nContinue sending anyway?",
                "Consumables check", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Any answer other than Yes cancels the send.
            return result == MessageBoxResult.Yes;
        }
        catch { return true; }
    }

    /// <summary>Sticky, operator-stored — never auto-detected from pixels: a media change is a deliberate
    /// setup step, not something this tool infers from a template that merely happens to not say
    /// "die cut".</summary>
    void ApplySettings_Click(object sender, RoutedEventArgs e)
    {
        string host = HostBox.Text.Trim();
        if (host.Length == 0) { MessageBox.Show(this, "Enter the printer's IP address / hostname first.", "Apply media settings", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        int port = int.TryParse(PortBox.Text, out var p) ? p : RawPrinterClient.DefaultPort;

        // The media form always comes from the template. Only the detection method is left to the
        // operator.
        MediaForm form = ExpectedForm();
        MediaDetection? detection = ConfirmApply(host, form, ExpectedDetection());
        // Null means the dialogue was cancelled, so nothing is sent to the printer.
        if (detection == null) return;

        try
        {
            var client = new PrinterSettingsClient(host, port, timeoutMs: 5000);
            // Persist = true matches the ^JUS notice shown in the dialogue. The read-back
            // responses feed the same comparison report that ReadPrinter_Click uses.
            var settings = client.ApplyStoredSettings(new StoredSettings { Form = form, Detection = detection, Persist = true });
            string report = settings.Count == 0
                ? "Settings were sent, but no read-back responses were received — verify on the printer panel."
                : BuildComparisonReport(settings);
            MessageBox.Show(this, $"Applied and read back from {host}:{port}:\n\n{report}", "Apply media settings", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not apply settings to {host}:{port}.\n\n{ex.Message}", "Apply media settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Deliberate, confirm-first dialogue: the operator picks detection only — form is fixed by
    /// this template's own media, not a free choice the way it is on the printer's panel.</summary>
    MediaDetection? ConfirmApply(string host, MediaForm form, MediaDetection suggested)
    {
        var combo = new System.Windows.Controls.ComboBox { Margin = new Thickness(0, 4, 0, 12), MinWidth = 220 };
        // Offer only the detection methods an operator actually decides on for this media form.
        var options = form == MediaForm.ContinuousLabel
            ? new[] { MediaDetection.NoMark, MediaDetection.BlackMark }
            : new[] { MediaDetection.Gap, MediaDetection.BlackMark, MediaDetection.NoMark };
        foreach (var d in options) combo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = DescribeDetection(d), Tag = d });
        // IndexOf gives −1 when the suggested method is not among the options, and Math.Max then
        // selects the first option instead.
        combo.SelectedIndex = Math.Max(0, Array.IndexOf(options, suggested));

        // Only the Apply button sets this flag. Cancel, Escape (through IsCancel) and closing the
        // window all leave it false.
        bool confirmed = false;
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"This writes the printer's STORED configuration at {host} and persists it (^JUS):",
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = $"Media form:  {DescribeMedia(form)}   (from this template's media)", Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Detection method:" });
        panel.Children.Add(combo);
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "The printer must be idle (not printing). Source and shape are left as configured on the printer. Width, length, gap, offset, coating and quality are not written here — they travel with each job via the prepend.",
            TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 0, 0, 12)
        });

        var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // IsDefault lets Enter trigger Apply.
        var ok = new System.Windows.Controls.Button { Content = "Apply to printer", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new System.Windows.Controls.Button { Content = "Cancel", Padding = new Thickness(14, 4, 14, 4), IsCancel = true };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);

        // Setting Owner keeps the dialogue centred on this window, and ShowDialog makes it modal.
        var dialog = new Window
        {
            Title = "Apply media settings to printer", Content = panel, Owner = this, SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, MaxWidth = 460
        };
        ok.Click += (_, _) => { confirmed = true; dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();
        dialog.ShowDialog();
        // After confirmation, this returns the selected item's Tag, or the suggestion if no item
        // is selected. A cancelled dialogue returns null. The combo is still readable here because
        // it outlives the closed window.
        return confirmed ? (combo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as MediaDetection? ?? suggested : null;
    }

    /// <summary>
    /// Moves the template's counter start to the value after the last label output, then
    /// regenerates so the preview and summary show the next run's numbers. A repeated save or send
    /// therefore continues the numbering instead of repeating it.
    /// </summary>
    void AdvanceCounterIfUsed()
    {
        if (_result != null && MergeContext.UsesCounter(_template))
        {
            // This changes the template object passed to the constructor, so its caller also sees
            // the new start.
            _template.CounterStart = _result.NextCounter;
            Regenerate();
        }
    }
}
