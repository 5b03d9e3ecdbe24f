/*
 * Sends labels to Windows printers with WPF's own printing. A window's print asks for the printer
 * through PrintDialog; the headless prints of the command line and the watched folder open the
 * named queue, or the default one, on an STA thread of their own when the caller's is not. Every
 * entry point ends in WritePages, which rasters PDF-backed images, writes each pass's SheetPaginator
 * pages into an XPS job at the page's own size and logs the labels to PrintHistory with the
 * printer's serial. The counter runs by CounterStep per label, each cut of a multi-cut piece
 * counting as one; only PrintRun writes it back, into each design's file, while the others leave
 * template.CounterStart alone.
 */
using System.Printing;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents.Serialization;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio.Printing;

/// <summary>
/// Every print of the program: one label, rows of a data file, a run of designs, and the headless
/// prints of the command line.
/// </summary>
public static class PrintService
{
    /// <summary>One design of a print run: the loaded template, its file and how many labels to print.</summary>
    public record RunItem(LabelTemplate Template, string Path, int Quantity);

    /// <summary>
    /// Prints copies of one label merged with ctx, or counting from the template's counter when ctx
    /// is null. Throws on failure, a cancelled dialog included, so the caller never takes the label
    /// as printed; the counter is not moved.
    /// </summary>
    public static void Print(LabelTemplate template, int copies, MergeContext? ctx, string jobName)
    {
        var (queue, ticket) = AskPrinter() ?? throw new OperationCanceledException("Printing was cancelled.");
        // Never the designer's DesignContext: a label printed without a context shows the
        // template's own counter.
        ctx ??= new MergeContext { Counter = template.CounterStart, CounterPadding = template.CounterPadding };
        Send(queue, ticket, jobName, template, ctx.Data, [ctx.RowIndex], copies, ctx.Counter, null);
    }

    /// <summary>
    /// Turns the fromRow/toRow pair into an index list through RowSelection.Range and forwards to
    /// the list overload.
    /// </summary>
    public static void PrintBatch(LabelTemplate template, DataSource? data, int fromRow, int toRow, int copies, IReadOnlyList<LayerType?>? passes, out long nextCounter)
        => PrintBatch(template, data, RowSelection.Range(fromRow, toRow), copies, passes, out nextCounter);

    /// <summary>
    /// Prints the rows with copies each, the whole range once per pass. nextCounter is the counter
    /// after the last label, or CounterStart unchanged when the dialog is cancelled; the caller
    /// stores it. Throws on failure.
    /// </summary>
    public static void PrintBatch(LabelTemplate template, DataSource? data, IReadOnlyList<int> rows, int copies, IReadOnlyList<LayerType?>? passes, out long nextCounter)
    {
        nextCounter = template.CounterStart;
        if (AskPrinter() is not var (queue, ticket)) return;
        Send(queue, ticket, "Batch", template, data, rows, copies, template.CounterStart, passes);
        nextCounter = NextCounter(template, data, rows, copies);
    }

    /// <summary>
    /// Prints each design's quantity, as one job or one job per design, and saves each advanced
    /// counter back into the design's file. Reports its own errors; false when nothing or not all
    /// was sent.
    /// </summary>
    public static bool PrintRun(IReadOnlyList<RunItem> items, bool singleJob)
    {
        try
        {
            if (AskPrinter() is not var (queue, ticket)) return false;
            // Saved only once the design's job has been written, so a failure later in the run
            // keeps the numbers already printed.
            void SaveCounter(RunItem item)
            {
                if (!MergeContext.UsesCounter(item.Template)) return;
                item.Template.CounterStart = NextCounter(item.Template, null, [0], item.Quantity);
                TemplateSerializer.Save(item.Template, item.Path);
            }

            if (singleJob)
            {
                var collator = BeginJob(queue, ticket, "Run");
                foreach (var item in items)
                    WritePages(collator, queue, ticket, "Run", item.Template, null, [0], item.Quantity, item.Template.CounterStart, null);
                collator.EndBatchWrite();
                foreach (var item in items) SaveCounter(item);
            }
            else
            {
                foreach (var item in items)
                {
                    Send(queue, ticket, "Run", item.Template, null, [0], item.Quantity, item.Template.CounterStart, null);
                    SaveCounter(item);
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Printing failed.\n\n" + ex.Message, "Print run", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Turns the fromRow/toRow pair into an index list through RowSelection.Range and forwards to
    /// the list overload.
    /// </summary>
    public static int PrintHeadless(LabelTemplate template, DataSource? data, int fromRow, int toRow, int copies, string? printer, IReadOnlyList<LayerType?>? passes, out long nextCounter)
        => PrintHeadless(template, data, RowSelection.Range(fromRow, toRow), copies, printer, passes, out nextCounter);

    /// <summary>
    /// Prints without any window on the named queue, or the default one when printer is null, and
    /// returns the pages sent. Leaves template.CounterStart alone: nextCounter is for the caller to
    /// save. Callable from any thread.
    /// </summary>
    public static int PrintHeadless(LabelTemplate template, DataSource? data, IReadOnlyList<int> rows, int copies, string? printer, IReadOnlyList<LayerType?>? passes, out long nextCounter)
    {
        nextCounter = NextCounter(template, data, rows, copies);
        return OnStaThread(() =>
        {
            using var server = new LocalPrintServer();
            using var queue = printer is null ? LocalPrintServer.GetDefaultPrintQueue() : new PrintQueue(server, printer);
            return Send(queue, queue.UserPrintTicket ?? queue.DefaultPrintTicket, "Command line", template, data, rows, copies, template.CounterStart, passes);
        });
    }

    /// <summary>
    /// Start 100, step 1, two rows at 3 copies: 6 labels, so the next job starts at 106. Every cut
    /// of a multi-cut piece counts: three rows on two cuts are two pieces and four counts a copy.
    /// </summary>
    internal static long NextCounter(LabelTemplate template, DataSource? data, IReadOnlyList<int> rows, int copies)
    {
        var (labels, cuts) = SheetPaginator.Count(template.Media, data, rows.Count, Math.Max(1, copies));
        return template.CounterStart + (long)template.CounterStep * cuts * labels;
    }

    /// <summary>
    /// The printer and settings the user picks in WPF's print dialog; null when cancelled.
    /// </summary>
    private static (PrintQueue, PrintTicket)? AskPrinter()
    {
        var dialog = new PrintDialog();
        return dialog.ShowDialog() == true ? (dialog.PrintQueue, dialog.PrintTicket) : null;
    }

    /// <summary>
    /// One template's labels as one job, named on the queue and in the history by jobName;
    /// returns the pages sent.
    /// </summary>
    private static int Send(PrintQueue queue, PrintTicket ticket, string jobName, LabelTemplate template, DataSource? data, IReadOnlyList<int> rows, int copies, long counterStart, IReadOnlyList<LayerType?>? passes)
    {
        var collator = BeginJob(queue, ticket, jobName);
        var pages = WritePages(collator, queue, ticket, jobName, template, data, rows, copies, counterStart, passes);
        collator.EndBatchWrite();
        return pages;
    }

    private static SerializerWriterCollator BeginJob(PrintQueue queue, PrintTicket ticket, string jobName)
    {
        queue.CurrentJobSettings.Description = jobName;
        var collator = PrintQueue.CreateXpsDocumentWriter(queue).CreateVisualsCollator(ticket, ticket);
        collator.BeginBatchWrite();
        return collator;
    }

    /// <summary>
    /// The one page-producing path: writes the whole range once per pass (null passes = one
    /// ordinary pass), each page with a ticket of its own size, and logs the job's labels. Returns
    /// the pages written.
    /// </summary>
    private static int WritePages(SerializerWriterCollator collator, PrintQueue queue, PrintTicket ticket, string jobName, LabelTemplate template, DataSource? data, IReadOnlyList<int> rows, int copies, long counterStart, IReadOnlyList<LayerType?>? passes)
    {
        // Zero or negative copies are raised to 1, as ZplExporter does.
        copies = Math.Max(1, copies);
        PdfImageImporter.EnsureRastersForPrint(template);
        var pages = 0;
        foreach (var pass in passes ?? [null])
        {
            var paginator = new SheetPaginator(template, data, rows.ToArray(), copies, counterStart, template.CounterStep, pass);
            var pageTicket = ticket.Clone();
            // PageMediaSize is in 1/96 inch, the units of the paginator's page size.
            pageTicket.PageMediaSize = new PageMediaSize(paginator.PageSize.Width, paginator.PageSize.Height);
            for (int p = 0; p < paginator.PageCount; p++, pages++)
                collator.Write(paginator.GetPage(p).Visual, pageTicket);
        }

        // Task.Run keeps the lookup's awaits off the caller's synchronization context, which the
        // blocking GetResult holds.
        var serial = Task.Run(() => PrinterSerialLookup.TryGetAsync(queue.FullName)).GetAwaiter().GetResult();
        PrintHistory.Append(template.Name ?? "", queue.FullName, jobName, (data is null ? 1 : rows.Count) * copies, serial);
        return pages;
    }

    /// <summary>
    /// WPF visuals need an STA thread: a watcher's thread-pool callback gets one of its own, and any
    /// exception comes back to the caller unchanged.
    /// </summary>
    private static T OnStaThread<T>(Func<T> job)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            return job();
        T result = default!;
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try { result = job(); }
            catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
        return result;
    }
}
