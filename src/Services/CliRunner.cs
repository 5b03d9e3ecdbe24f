/*
 * Decides from the command-line flags whether the process runs headless. If so, it attaches to the
 * launching console, checks the licence and dispatches to one of three jobs: printing through
 * PrintService, exporting or sending ZPL, or watching a folder. Each job loads the template and
 * resolves its data, rows, copies and spot passes through the shared helpers. It finishes by
 * writing an advanced counter back into the template file. The watcher reloads the template for
 * every file, so the counter saved by one job seeds the next, and it moves each handled file into
 * a processed subfolder. Failures are printed and set exit code 1.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Bratedex.LabelStudio.Licensing;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Printing;
using Bratedex.LabelStudio.Rendering;
using Bratedex.PrinterControl;

namespace Bratedex.LabelStudio.Services;

/// <summary>Headless command-line modes for production automation — one-shot printing and a watch-folder watcher.
/// All modes run without a window (the WinExe is re-attached to the launching console); exit code 0 = success.
/// Data can come from the embedded <c>Data File</c> (use <c>--data</c> to override) and supports a bulk batch
/// per job — <c>--rows 1-500</c> / <c>--rows 3,17,42-50</c> selects rows (1-based, as Excel); the watcher
/// always prints the whole file.
/// <code>
///   QuateTo --print &lt;template.bratedex&gt; [--data file|url] [--rows a-b | 3,17,42-50] [--copies n] [--printer name] [--spot-pass]
///   QuateTo --watch &lt;folder&gt; --template &lt;template.bratedex&gt; [--printer name] [--copies n] [--spot-pass]
/// </code>
/// A template with a <c>{{Counter}}</c> Text element prints a sequential serial per record: the first label gets the
/// template's <c>CounterStart</c> and the value is consumed at print time (the template file is saved back with the
/// advanced value). Waybill PDFs go to the layout's Image element named <c>Waybill</c>.</summary>
public static class CliRunner
{
    /// <summary>
    /// Passed to AttachConsole to select the parent process's console rather than a specific
    /// process id.
    /// </summary>
    private const int AttachParentProcess = -1;

    /// <summary>Runs the requested automation mode when (and only when) one of the mode flags is present; returns
    /// <c>false</c> otherwise so the normal GUI starts. Always owns its own lifetime — the caller returns right after.</summary>
    public static bool TryRun(string[] args)
    {
        if (args.Length == 0)
            return false;                                    // normal GUI launch

        // Only these flags switch to headless mode; any other arguments, such as a lone document
        // path, fall through to the GUI.
        bool IsAutomation(string a) => a is "--print" or "--watch" or "--export-zpl" or "--send-zpl" or "--help" or "-h" or "/?";
        if (!args.Any(IsAutomation))
            return false;                                    // normal GUI launch (maybe with a document path)

        // Must run before any Console output, since the windowed executable has no console of its
        // own; the blank line separates the output from the shell prompt. The returned bool is
        // ignored.
        AttachConsole(AttachParentProcess);
        Console.WriteLine();
        // Help is reachable without a licence; every other mode stops here, still returning true
        // so the GUI does not start, with exit code left at 0.
        if (!args.Contains("--help") && !args.Contains("-h") && !args.Contains("/?") && !StudioLicense.Current.FullFeatures)
        {
            Console.WriteLine("Licence required: " + StudioLicense.Current.Status.Message);
            Console.WriteLine("Open QuateTo and use the licence banner to add a licence.");
            return true;
        }

        try
        {
            if (args.Contains("--help") || args.Contains("-h") || args.Contains("/?"))
            {
                Console.WriteLine("QuateTo — automation modes:");
                Console.WriteLine("  --print <t.bratedex> [--data file|url] [--sheet name] [--rows a-b | 3,17,42-50] [--copies n] [--printer name] [--spot-pass]");
                Console.WriteLine("  --export-zpl <t.bratedex> <out.zpl> [--data file|url] [--sheet name] [--rows a-b | 3,17,42-50] [--copies n] [--dpi 200]");
                Console.WriteLine("  --send-zpl <t.bratedex> <host[:port] | queue:<name>> [--data file|url] [--sheet name] [--rows a-b | 3,17,42-50] [--copies n] [--dpi 200]");
                Console.WriteLine("  --watch <folder> --template <t.bratedex> [--printer name] [--copies n] [--spot-pass]");
                if (!StudioLicense.Current.AllPrinterFeatures)
                    Console.WriteLine(string.Format(
                        CultureInfo.InvariantCulture,
                        "  ({0} Edition: --dpi is fixed at 200 and --spot-pass is not available.)",
                        Editions.DisplayName(StudioLicense.Current.Status.Edition)));
                return true;
            }

            // Only the first recognised mode runs, checked in this order. For every mode the
            // argument right after the flag is taken; for the two ZPL modes that argument is the
            // template path, and the output path or target is read later as the second argument
            // after the flag.
            var printTemplatePath = GetValue(args, "--print");
            if (printTemplatePath is not null)
                RunPrint(args, printTemplatePath);
            else if (GetValue(args, "--export-zpl") is { } exportTemplatePath)
                RunZpl(args, exportTemplatePath, send: false);
            else if (GetValue(args, "--send-zpl") is { } sendTemplatePath)
                RunZpl(args, sendTemplatePath, send: true);
            else if (GetValue(args, "--watch") is { } watchFolder)
                RunWatch(args, watchFolder);
        }
        catch (Exception ex)
        {
            // Any exception from a mode ends here; ExitCode 1 reports failure to the calling
            // script while TryRun still returns true.
            Console.WriteLine("ERROR: " + (ex.Message ?? ex.GetType().Name));
            Environment.ExitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// Prints the selected rows through PrintService, which returns the page count and the counter
    /// value after the last label. That value is persisted only after printing returns, so a print
    /// that throws leaves the template's counter untouched.
    /// </summary>
    private static void RunPrint(string[] args, string templatePath)
    {
        var template = TemplateSerializer.Load(templatePath);
        var data = ResolveData(args, template);
        var rows = ResolveRows(args, data);
        var copies = IntOption(args, "--copies", 1);
        var printer = GetValue(args, "--printer");
        var passes = ResolvePasses(args, template);
        var pages = PrintService.PrintHeadless(template, data, rows, copies, printer, passes, out var nextCounter);
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Sent {0} page(s) to {1}.", pages, printer ?? "the default printer"));
        SaveCounter(template, templatePath, nextCounter);
    }

    /// <summary>
    /// Generates ZPL for the selected rows and then either writes it to a file or sends it to a
    /// print queue or a network host. templatePath is the argument right after the mode flag and
    /// target the one after that, e.g. --send-zpl t.bratedex host:9101.
    /// </summary>
    private static void RunZpl(string[] args, string templatePath, bool send)
    {
        var template = TemplateSerializer.Load(templatePath);
        var data = ResolveData(args, template);
        var rows = ResolveRows(args, data);
        var copies = IntOption(args, "--copies", 1);
        var dpi = IntOption(args, "--dpi", 200);
        // Editions without AllPrinterFeatures may only use the default 200; the check runs before
        // any ZPL is generated.
        if (dpi != 200 && !StudioLicense.Current.AllPrinterFeatures)
            throw new ArgumentException(string.Format(
                CultureInfo.InvariantCulture,
                "--dpi {0} is not available in the {1} Edition — ZPL is generated on the 200 dpi ColorWorks grid. Omit --dpi or use --dpi 200.",
                dpi, Editions.DisplayName(StudioLicense.Current.Status.Edition)));

        // For --send-zpl the next argument is the target (host[:port] or queue:<name>) — NOT a .zpl path.
        var target = PositionalAfter(args, send ? "--send-zpl" : "--export-zpl")
                     ?? throw new ArgumentException(send ? "Specify the target host[:port]." : "Specify the output .zpl path.");

        // Exporter warnings are only printed, never fatal; the job continues with whatever ZPL was
        // produced.
        var result = ZplExporter.Export(template, data, rows, copies, dpi);
        foreach (var w in result.Warnings)
            Console.WriteLine("  note: " + w);

        if (send)
        {
            // The queue: prefix is matched case-insensitively, and everything after it, trimmed,
            // is the queue name, which may contain spaces and colons.
            if (target.StartsWith("queue:", StringComparison.OrdinalIgnoreCase))
            {
                var queue = target["queue:".Length..].Trim();
                if (queue.Length == 0)
                    throw new ArgumentException("Specify the print queue name after queue: (e.g. queue:ColorWorks CW-C4000).");
                // The queue receives the ZPL encoded as UTF-8 bytes, while the network branch
                // passes the string itself.
                RawPrinterQueue.Send(queue, Encoding.UTF8.GetBytes(result.Zpl), "QuateTo ZPL");
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Sent {0} label(s) of ZPL to print queue \"{1}\".", result.LabelCount, queue));
            }
            else
            {
                // Splits on the first colon only: host:9101 gives port 9101, and a bare host or a
                // non-numeric port falls back to 9100.
                var split = target.Split(':', 2);
                int port = split.Length == 2 && int.TryParse(split[1], out var p) ? p : RawPrinterClient.DefaultPort;
                RawPrinterClient.Send(split[0], port, result.Zpl, 5000);
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Sent {0} label(s) of ZPL to {1}:{2}.", result.LabelCount, split[0], port));
            }
        }
        else
        {
            // An existing file at target is overwritten.
            File.WriteAllText(target, result.Zpl);
            Console.WriteLine(string.Format(
                CultureInfo.InvariantCulture,
                "Wrote {0} label(s) of ZPL to {1}.",
                result.LabelCount,
                target));
        }

        // The counter is saved for every ZPL outcome, including a plain file export.
        SaveCounter(template, templatePath, result.NextCounter);
    }

    /// <summary>
    /// Blocks until Ctrl+C. It first handles files already in the folder, then every new file with
    /// a matching extension; data files print all their rows and PDFs print one label per page.
    /// Printer, copies and spot-pass are read once at start, but the template is reloaded for each
    /// file.
    /// </summary>
    private static void RunWatch(string[] args, string folder)
    {
        var templatePath = GetValue(args, "--template")
                           ?? throw new ArgumentException("--watch requires --template <file.bratedex>.");
        var printer = GetValue(args, "--printer");
        var copies = IntOption(args, "--copies", 1);
        // Creating both folders up front lets the watch start on a path that does not exist yet
        // and gives File.Move its destination.
        Directory.CreateDirectory(folder);
        var processedDir = Path.Combine(folder, "processed");
        Directory.CreateDirectory(processedDir);
        // Also drives the watcher filter below, where the leading * is trimmed so only the
        // extension is compared.
        var patterns = new[] { "*.csv", "*.xlsx", "*.xls", "*.pdf" };
        var stop = new ManualResetEventSlim();
        // Cancelling the default Ctrl+C termination lets stop.Wait return, so Stopped is logged
        // and the watcher is disposed normally.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };

        // Any failure is logged and the file left in place, so watching continues; such a file is
        // picked up again only if it is created anew or the watch restarts and rescans.
        void Process(string file)
        {
            try
            {
                // Waits up to 30 seconds for a writer to close the file; a file still locked
                // throws and is logged as failed.
                WaitForFileRelease(file, 30);
                if (Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    ProcessPdf(file);
                    return;
                }

                // Reloaded per file so the CounterStart saved by the previous job is the starting
                // point for this one.
                var template = TemplateSerializer.Load(templatePath);
                // Data comes from the dropped file with the template's sheet; --data, --sheet and
                // --rows are not consulted here.
                var data = DataSource.Load(file, template.DataSheetName);
                var passes = ResolvePasses(args, template);
                // Prints every row, index 0 through Count - 1.
                var pages = PrintService.PrintHeadless(template, data, 0, data.Rows.Count - 1, copies, printer, passes, out var nextCounter);
                SaveCounter(template, templatePath, nextCounter);
                // The timestamp suffix keeps repeated drops of one file name from overwriting
                // earlier processed copies; the move happens only after printing returned.
                var moved = Path.Combine(processedDir, $"{Path.GetFileNameWithoutExtension(file)}_{DateTime.Now:yyyyMMdd_HHmmss}{Path.GetExtension(file)}");
                File.Move(file, moved);
                Log(string.Format(CultureInfo.InvariantCulture, "{0}: {1} rows → {2} page(s) printed; moved to processed.", Path.GetFileName(file), data.Rows.Count, pages));
            }
            catch (Exception ex)
            {
                Log(Path.GetFileName(file) + ": " + "FAILED" + " — " + (ex.Message ?? ex.GetType().Name));
            }
        }

        void ProcessPdf(string file)
        {
            // Each PDF page is its own job: the waybill image goes into the template's Image element and the
            // label is printed — one label per page, in order.
            // Task.Run keeps the rendering's awaits off this thread's dispatcher, which the wait blocks.
            var pagesPng = Task.Run(() => PdfImageImporter.RenderAllPagesAsync(file)).GetAwaiter().GetResult();
            var pages = 0;
            foreach (var png in pagesPng)
            {
                // A fresh template per page, so each page starts from the saved counter and from
                // the stored layout rather than the previous page's image.
                var template = TemplateSerializer.Load(templatePath);
                var target = FindWaybillTarget(template)
                             ?? throw new InvalidOperationException(
                                 "The template needs an Image element named 'Waybill' (or exactly one Image element) to receive the PDF.");
                // The element then holds only the injected page PNG as Base64, with its file path
                // and PDF data cleared.
                target.ImageData = Convert.ToBase64String(png);
                target.SourcePath = "";
                target.PdfData = null;

                var passes = ResolvePasses(args, template);
                // No data and row range 0..0 print a single label for this page.
                pages += PrintService.PrintHeadless(template, null, 0, 0, copies, printer, passes, out var nextCounter);
                // Saved after every page, so if a later page fails, the labels already printed
                // keep their consumed counter values.
                SaveCounter(template, templatePath, nextCounter);
            }

            // The PDF is moved only after all its pages printed; a failure partway leaves it in
            // the folder with the earlier pages already printed.
            var moved = Path.Combine(processedDir, $"{Path.GetFileNameWithoutExtension(file)}_{DateTime.Now:yyyyMMdd_HHmmss}{Path.GetExtension(file)}");
            File.Move(file, moved);
            Log(string.Format(CultureInfo.InvariantCulture, "{0}: {1} page(s) → {2} label(s) printed; moved to processed.", Path.GetFileName(file), pagesPng.Count, pages));
        }

        Log(string.Format(CultureInfo.InvariantCulture, "Watching {0} — template {1}, printer {2}. Ctrl+C to stop.", Path.GetFullPath(folder), Path.GetFileName(templatePath), printer ?? "default"));
        foreach (var pattern in patterns)
            foreach (var existing in Directory.GetFiles(folder, pattern))
                Process(existing);                           // pick up anything already dropped

        // Files moved into processed raise no Created events, since IncludeSubdirectories defaults
        // to false. The handler runs on a thread-pool thread, not on the thread waiting below.
        using var watcher = new FileSystemWatcher(folder) { EnableRaisingEvents = true };
        watcher.Created += (_, e) =>
        {
            // Extension check on the name, e.g. Orders.XLSX matches *.xlsx; events with a null
            // Name are skipped.
            if (patterns.Any(p => e.Name is not null && e.Name.EndsWith(p.TrimStart('*'), StringComparison.OrdinalIgnoreCase)))
                Process(e.FullPath);
        };
        // Blocks the calling thread until the Ctrl+C handler sets the event.
        stop.Wait();
        Log("Stopped.");
    }

    /// <summary>The Image element a watched PDF lands on — the one named <c>Waybill</c> (case-insensitive),
    /// or the layout's only Image element when there's exactly one.</summary>
    private static ImageElement? FindWaybillTarget(LabelTemplate template)
    {
        // The first Image element whose name contains waybill anywhere, e.g. WaybillImage, wins.
        // Otherwise a lone Image element is used, and zero or several give null.
        var images = template.Elements.OfType<ImageElement>().ToList();
        var named = images.FirstOrDefault(i => i.Name.Contains("waybill", StringComparison.OrdinalIgnoreCase));
        return named ?? (images.Count == 1 ? images[0] : null);
    }

    /// <summary>Persists a consumed <c>Counter</c> base back to the template file — left
    /// unchanged when not using the counter (or the value didn't move), so the file isn't rewritten needlessly.</summary>
    private static void SaveCounter(LabelTemplate template, string templatePath, long nextCounter)
    {
        if (!MergeContext.UsesCounter(template) || template.CounterStart == nextCounter)
            return;
        template.CounterStart = nextCounter;
        TemplateSerializer.Save(template, templatePath);
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Counter advanced to {0}; template saved.", nextCounter));
    }

    /// <summary>Data for --watch comes from the file that triggered the print, not from <c>--data</c>.</summary>
    private static DataSource? ResolveData(string[] args, LabelTemplate template)
    {
        // Embedded Data File is the default for --print; --data overrides it (a fresh CSV off a printer server, for instance).
        var dataPath = GetValue(args, "--data") ?? template.DataFilePath;
        // With neither --data nor an embedded path, the job prints without data.
        if (dataPath is null)
            return null;
        // A missing file fails the whole job before anything prints; a web address is fetched by DataSource.Load.
        if (!DataSource.IsUrl(dataPath) && !File.Exists(dataPath))
            throw new FileNotFoundException("Data file not found: " + dataPath);
        // --sheet wins over the sheet embedded with template.DataFilePath — lets one .bratedex serve several
        // sheet variants of the same file. A non-Excel source ignores this entirely.
        var sheet = GetValue(args, "--sheet") ?? template.DataSheetName;
        var data = DataSource.Load(dataPath, sheet);
        Console.WriteLine(string.Format(
            CultureInfo.InvariantCulture,
            "Data: {0}{1} — {2} rows.",
            Path.GetFileName(dataPath),
            data.SheetName is { } s ? " [" + s + "]" : "",
            data.Rows.Count));
        return data;
    }

    /// <summary>Resolves the rows to print (0-based, into the whole source) from <c>--rows</c>: <c>1-500</c> or
    /// <c>3,17,42-50</c> (1-based, as Excel). Without the flag this is the WHOLE file — a full batch.</summary>
    private static IReadOnlyList<int> ResolveRows(string[] args, DataSource? data)
    {
        if (data is null)
            return new[] { 0 };                              // one label, no data
        var spec = GetValue(args, "--rows");
        // Without --rows every row is selected, e.g. 500 data rows become indexes 0 to 499.
        if (spec is null)
            return RowSelection.Range(0, data.Rows.Count - 1);
        try
        {
            // RowSelection converts the 1-based spec against the row count; its ArgumentException
            // is rethrown with the accepted forms and the real row count, e.g. 1-500 for 500 rows.
            return RowSelection.ParseSpec(spec, data.Rows.Count);
        }
        catch (ArgumentException ex)
        {
            throw new ArgumentException(string.Format(
                CultureInfo.InvariantCulture,
                "--rows: {0} Accepted forms: 7 · 1-{1} · 3,17,42-50 (1-based).",
                ex.Message,
                data.Rows.Count));
        }
    }

    /// <summary><c>--spot-pass</c> on a template that carries SpotWhite/SpotClear elements prints the whole label
    /// range once per used pass.</summary>
    private static IReadOnlyList<LayerType?>? ResolvePasses(string[] args, LabelTemplate template)
    {
        // No flag gives null, meaning a single ordinary pass.
        if (!args.Contains("--spot-pass"))
            return null;
        // Lower editions get a note rather than an error and print normally.
        if (!StudioLicense.Current.AllPrinterFeatures)
        {
            Console.WriteLine(string.Format(
                CultureInfo.InvariantCulture,
                "  note: --spot-pass is not available in the {0} Edition — printing on a single standard pass.",
                Editions.DisplayName(StudioLicense.Current.Status.Edition)));
            return null;
        }

        // Standard always comes first, then SpotWhite and SpotClear in that order, each only when
        // some element uses that layer.
        var passes = new List<LayerType?> { LayerType.Standard };
        if (template.Elements.Any(e => e.Layer == LayerType.SpotWhite))
            passes.Add(LayerType.SpotWhite);
        if (template.Elements.Any(e => e.Layer == LayerType.SpotClear))
            passes.Add(LayerType.SpotClear);
        // A template with only Standard elements gets null, the same as without the flag, so
        // --spot-pass adds no extra pass to it.
        return passes.Count > 1 ? passes : null;
    }

    /// <summary>Waits until the file can be opened exclusively — a drop via file share may still be mid-write.</summary>
    private static void WaitForFileRelease(string path, int timeoutSeconds = 30)
    {
        // Polls every 500 ms, so the 30-second default allows about 60 attempts.
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                // FileShare.None fails with IOException while any other handle on the file is
                // open; success releases the handle at once.
                using var s = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
                return;
            }
            catch (IOException)
            {
                Thread.Sleep(500);
            }
        }

        throw new IOException(string.Format(CultureInfo.InvariantCulture, "File stayed locked for {0}s: {1}", timeoutSeconds, path));
    }

    private static string? GetValue(string[] args, string flag)
    {
        var i = Array.IndexOf(args, flag);
        // Returns the argument after the first occurrence of the flag unless it is absent or
        // starts with --: --copies 3 gives 3, --printer --copies gives null, and a value such as
        // -5 is accepted.
        return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[i + 1] : null;
    }

    private static string? PositionalAfter(string[] args, string flag)
    {
        // Same rule two places after the flag, skipping the template path: in --export-zpl
        // t.bratedex out.zpl it returns out.zpl.
        var i = Array.IndexOf(args, flag);
        return i >= 0 && i + 2 < args.Length && !args[i + 2].StartsWith("--") ? args[i + 2] : null;
    }

    /// <summary>
    /// A missing or non-numeric value gives fallback, e.g. --copies x prints one copy.
    /// </summary>
    private static int IntOption(string[] args, string flag, int fallback) =>
        int.TryParse(GetValue(args, flag), out var v) ? v : fallback;

    /// <summary>
    /// Local time stamp for watch-mode log lines.
    /// </summary>
    private static void Log(string message) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");

    /// <summary>
    /// Attaches this process to another process's console; -1 selects the parent.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
}
