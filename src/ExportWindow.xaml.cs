/*
 * Lets the user choose format, resolution and clipping, then asks for a file name. It renders the
 * template through LabelRenderer into a bitmap at that resolution. The bitmap is written either as
 * a PNG or through PdfWriter, with the media's millimetre width and height as the page size. The
 * dialog closes with a true result only after a write that did not throw; any exception leaves it
 * open and shows the message.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Rendering;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio;

/// <summary>
/// Export: render the label with the label renderer at the chosen DPI, then save it as a PNG or as a PDF
/// whose page is the label's exact millimetre size.
/// </summary>
public partial class ExportWindow : Window
{
    private readonly LabelTemplate _template;
    /// <summary>
    /// Optional merge data passed straight to the renderer; when null the constructor shows a note
    /// that the label is exported as currently shown.
    /// </summary>
    private readonly MergeContext? _ctx;

    public ExportWindow(LabelTemplate template, MergeContext? ctx = null)
    {
        InitializeComponent();
        _template = template;
        _ctx      = ctx;
        if (ctx == null) RowNote.Text = "Exports the label as currently shown.";
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        bool pdf  = FormatCombo.SelectedIndex == 1;
        // Index 0 gives 150 and index 2 gives 600; index 1, or any other value including no
        // selection, falls back to 300.
        int  dpi  = DpiCombo.SelectedIndex switch { 0 => 150, 2 => 600, _ => 300 };
        bool clip = ClipCheck.IsChecked == true;

        var dlg = new SaveFileDialog
        {
            Filter = pdf ? "PDF document (*.pdf)|*.pdf" : "PNG image (*.png)|*.png",
            DefaultExt = pdf ? ".pdf" : ".png",
            FileName = string.IsNullOrWhiteSpace(_template.Name) ? "label" : _template.Name,
        };
        // Cancelling the save dialog returns before anything is rendered, and the window stays
        // open.
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            var page = Render(dpi, clip);
            if (pdf)
                PdfWriter.Write(dlg.FileName, page, _template.Media.WidthMm, _template.Media.HeightMm);
            else
            {
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(page));
                using var stream = File.Create(dlg.FileName);
                encoder.Save(stream);
            }
            // Setting DialogResult closes the dialog, and this line is reached only when rendering
            // and writing did not throw.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not export the label.\n\n" + ex.Message, "Export failed",
                            MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Render the label, in WPF's 96 DIU space scaled to the requested DPI, clipped to the
    /// cutting line when "Clip artwork to the cutting line" is on.</summary>
    private BitmapSource Render(int dpi, bool clipToDie)
    {
        double wDiu = Units.MmToDiu(_template.Media.WidthMm);
        double hDiu = Units.MmToDiu(_template.Media.HeightMm);

        var visual = new DrawingVisual();
        using (DrawingContext ctx = visual.RenderOpen())
        {
            // The renderer draws in DIU; the bitmap below supplies the scaling to the chosen DPI.
            LabelRenderer.RenderLabel(ctx, _template, _ctx, null, clipToDie);
        }
        // Pixel size is the DIU size times dpi/96, rounded up so no part of the label is cut off,
        // and at least 1; e.g. 300 DIU wide at 300 DPI gives 937.5, so 938 px.
        int pxW = Math.Max(1, (int)Math.Ceiling(wDiu * dpi / 96.0));
        int pxH = Math.Max(1, (int)Math.Ceiling(hDiu * dpi / 96.0));
        var bmp = new RenderTargetBitmap(pxW, pxH, dpi, dpi, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }
}
