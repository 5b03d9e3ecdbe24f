/*
 * Draws the template into a bitmap at a fixed 300 dpi and shows it at twice its layout size. A
 * template with a sheet enabled previews the first page from SheetPaginator; any other template is
 * drawn once through LabelRenderer. Print sends the same template to PrintService, through a batch
 * for sheets and a single job otherwise. The constructor runs the 600 dpi raster step on the
 * template before the first render.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Rendering;
using Bratedex.LabelStudio.Printing;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio;

public partial class PreviewWindow : Window
{
    private readonly LabelTemplate _template;
    private readonly int _copies;
    private readonly MergeContext? _ctx;
    private const double PreviewDpi = 300; // detail shown in the preview, independent of label size

    public PreviewWindow(LabelTemplate template, int copies = 1, MergeContext? ctx = null)
    {
        _template = template;
        _copies = copies;
        _ctx = ctx;
        // Runs before InitializeComponent and RenderPreview, so the first render and any later
        // Print both see the template after this step.
        PdfImageImporter.EnsureRastersForPrint(template, 600);
        InitializeComponent();
        RenderPreview();
    }

    private void RenderPreview()
    {
        // A sheet page previews as the whole sheet with every position filled —
        // exactly what Print prints.
        if (_template.Sheet.Enabled)
        {
            RenderSheetPreview();
            return;
        }

        double wDiu = Units.MmToDiu(_template.Media.WidthMm);
        double hDiu = Units.MmToDiu(_template.Media.HeightMm);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            LabelRenderer.RenderLabel(dc, _template, _ctx, null, true);

        // The division by 96 turns layout units at 96 per inch into pixels at 300 dpi, e.g. 100
        // units gives ceil(312.5) = 313 px; Math.Max keeps a zero-size medium at one pixel.
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(wDiu * PreviewDpi / 96.0));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(hDiu * PreviewDpi / 96.0));
        var bmp = new RenderTargetBitmap(pixelWidth, pixelHeight, PreviewDpi, PreviewDpi, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();

        PreviewImage.Source = bmp;
        PreviewImage.Stretch = Stretch.Uniform;
        // The bitmap carries its 300 dpi, so setting the element to twice the label's layout size
        // shows it at 200%, and Uniform keeps the aspect ratio.
        PreviewImage.Width = wDiu * 2;
        PreviewImage.Height = hDiu * 2;
        InfoText.Text = $"{_template.Name} — {_template.Media.WidthMm:0.#} × {_template.Media.HeightMm:0.#} mm at {PreviewDpi:0} dpi (shown at 200%)";
    }

    private void RenderSheetPreview()
    {
        var sheet = _template.Sheet;
        // Copies-aware: the page fills exactly like Copies on a
        // stock template; header/footer chips carry the real page numbers.
        var page = new SheetPaginator(_template, null, new[] { 0 }, Math.Max(1, _copies),
                _template.CounterStart, _template.CounterStep, null).GetPage(0);
        double pWidthDiu = Units.MmToDiu(sheet.PageWidthMm);
        double pHeightDiu = Units.MmToDiu(sheet.PageHeightMm);
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(pWidthDiu * PreviewDpi / 96.0));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(pHeightDiu * PreviewDpi / 96.0));
        var bmp = new RenderTargetBitmap(pixelWidth, pixelHeight, PreviewDpi, PreviewDpi, PixelFormats.Pbgra32);
        // Renders only the first page's visual, sized from the sheet page rather than from the
        // label media.
        bmp.Render(page.Visual);
        bmp.Freeze();

        PreviewImage.Source = bmp;
        PreviewImage.Width = pWidthDiu * 2;
        // Columns and Rows below 1 count as 1, and filled is capped at the positions on one page,
        // e.g. 3 × 8 = 24 positions with Copies = 30 reports "24 of 24".
        var positions = Math.Max(1, sheet.Columns) * Math.Max(1, sheet.Rows);
        var filled = Math.Min(Math.Max(1, _copies), positions);
        InfoText.Text = $"{_template.Name} — page {sheet.PageWidthMm:0.#} × {sheet.PageHeightMm:0.#} mm · {filled} of {positions} positions filled (Copies = {Math.Max(1, _copies)}) · {PreviewDpi:0} dpi, shown at 200%";
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Sheets go through PrintBatch with Copies clamped to at least 1 and no merge context;
            // single labels pass _copies and _ctx to Print unchanged.
            if (_template.Sheet.Enabled)
            {
                // The preview has no anchor UI, so the first entry is the anchor.
                PrintService.PrintBatch(_template, null, 0, 0, Math.Max(1, _copies),
                    null, out _);
            }
            else
            {
                PrintService.Print(_template, _copies, _ctx, "Single");
            }
        }
        catch (Exception ex)
        {
            // Any exception from either print path is shown here and the preview stays open.
            MessageBox.Show(this, "Printing failed.\n\n" + ex.Message, "Print", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
