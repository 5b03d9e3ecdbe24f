/*
 * The element half of the designer window: inserting text, barcodes, QR links, images (from a file,
 * a PDF page or the camera), photo placeholders, shapes and symbols; selecting, dragging, nudging
 * and deleting them on the canvas with a frame round the selected one; the properties panel bound
 * to the selected element and to the template's own fields; align and distribute; and the artwork
 * the eyedropper samples. Every edit goes through the model's setters, so the undo history records
 * it and the canvas redraws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Rendering;
using Bratedex.LabelStudio.Services;
using Microsoft.Win32;

namespace Bratedex.LabelStudio;

public partial class MainWindow
{
    /// <summary>Grid a dragged or nudged element snaps to while vm.SnapEnabled, in mm.</summary>
    const double SnapMm = 0.5;

    /// <summary>Frame drawn round the selected element, over the label.</summary>
    readonly System.Windows.Shapes.Rectangle _selectionFrame = new()
    {
        Stroke = Brushes.DodgerBlue, StrokeThickness = 1, StrokeDashArray = [4, 2], IsHitTestVisible = false,
    };

    /// <summary>Pointer (mm) and element position where a drag started; null while not dragging.</summary>
    (Point Start, double X, double Y)? _drag;

    // ───── Insert ─────

    /// <summary>
    /// Puts a new element in the middle of the label, shrunk to fit it when it is larger, adds it on
    /// top of the others and selects it.
    /// </summary>
    void AddElement(LabelElement element)
    {
        var media = _vm.Template.Media;
        double scale = Math.Min(1, Math.Min(media.WidthMm / element.WidthMm, media.HeightMm / element.HeightMm));
        element.WidthMm = Math.Round(element.WidthMm * scale, 2);
        element.HeightMm = Math.Round(element.HeightMm * scale, 2);
        element.XMm = Math.Round((media.WidthMm - element.WidthMm) / 2, 1);
        element.YMm = Math.Round((media.HeightMm - element.HeightMm) / 2, 1);
        _vm.Template.Elements.Add(element);
        _vm.SelectedElement = element;
        // The arrow keys and Delete act on it straight away.
        LabelCanvas.Focus();
    }

    void InsertText_Click(object sender, RoutedEventArgs e) => AddElement(new TextElement());

    /// <summary>The clicked item of the Barcode submenu carries the symbology in its Tag.</summary>
    void InsertBarcode_Click(object sender, RoutedEventArgs e)
    {
        if ((e.OriginalSource as FrameworkElement)?.Tag is not string tag) return;
        var barcode = new BarcodeElement { Symbology = Enum.Parse<BarcodeSymbology>(tag) };
        // Matrix codes are drawn square; linear codes get room for their text line.
        if (barcode.Is2D) barcode.WidthMm = barcode.HeightMm = 20;
        else barcode.HeightMm = 15;
        AddElement(barcode);
    }

    /// <summary>A QR Code carrying the dialog's link, with its caption as a text under it when one was given.</summary>
    void InsertQrLink_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new QrLinkDialog(_vm.DataColumns) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        var qr = new BarcodeElement { Symbology = BarcodeSymbology.QRCode, Value = dialog.Url, WidthMm = 20, HeightMm = 20 };
        AddElement(qr);
        if (dialog.Caption is null) return;
        var caption = new TextElement { Text = dialog.Caption, Alignment = TextAlign.Center, WidthMm = 30, HeightMm = 6, FontSizePt = 8 };
        AddElement(caption);
        caption.YMm = Math.Round(Math.Min(qr.YMm + qr.HeightMm, _vm.Template.Media.HeightMm - caption.HeightMm), 1);
        _vm.SelectedElement = qr;
    }

    const string ImageFileFilter = "Images and PDF|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.pdf|All files|*.*";

    async void InsertImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = ImageFileFilter, Title = "Insert an image or the first page of a PDF" };
        if (dialog.ShowDialog(this) != true) return;
        var image = new ImageElement();
        if (await LoadImageFile(image, dialog.FileName) is not { } size) return;
        image.WidthMm = size.W;
        image.HeightMm = size.H;
        AddElement(image);
    }

    async void InsertCameraPhoto_Click(object sender, RoutedEventArgs e)
    {
        if (await CameraCapture.TryCaptureJpegAsync(this) is not { } jpeg) return;
        var image = new ImageElement { ImageData = Convert.ToBase64String(jpeg) };
        if (PictureSizeMm(image) is { } size) (image.WidthMm, image.HeightMm) = size;
        AddElement(image);
    }

    /// <summary>A photo slot; its name holds "photo", which is how the front desk finds it.</summary>
    void InsertPlaceholder_Click(object sender, RoutedEventArgs e) =>
        AddElement(new PlaceholderElement { Kind = PlaceholderKind.Image, Name = "photo", Fit = ImageFit.Fill, WidthMm = 25, HeightMm = 30 });

    /// <summary>The clicked item of the Shape submenu carries the kind in its Tag.</summary>
    void InsertShape_Click(object sender, RoutedEventArgs e)
    {
        if ((e.OriginalSource as FrameworkElement)?.Tag is not string tag) return;
        var shape = new ShapeElement { Kind = Enum.Parse<ShapeKind>(tag), WidthMm = 20, HeightMm = 20 };
        if (shape.Kind is ShapeKind.Rectangle or ShapeKind.Ellipse or ShapeKind.Arrow) shape.WidthMm = 30;
        if (shape.Kind == ShapeKind.Line) { shape.WidthMm = 30; shape.HeightMm = 1; }
        AddElement(shape);
    }

    /// <summary>An image holding the symbol's own picture, tinted as chosen, at the library's size.</summary>
    void InsertSymbol_Click(object sender, RoutedEventArgs e)
    {
        var picker = new SymbolPickerWindow { Owner = this };
        if (picker.ShowDialog() != true || picker.Selected is not { } symbol) return;
        using var stream = Application.GetResourceStream(new Uri(symbol.Uri))!.Stream;
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        var size = SymbolLibrary.DefaultSizeMm(symbol);
        AddElement(new ImageElement
        {
            Name = symbol.Name, ImageData = Convert.ToBase64String(bytes.ToArray()), TintColour = picker.TintHex,
            WidthMm = size, HeightMm = size,
        });
    }

    /// <summary>
    /// Puts a file into an image element: a PDF as its first page rendered (ImageData) with the PDF
    /// kept beside it (PdfData), any other file linked by path. Returns the size the picture asks
    /// for in mm (a PDF page's own size, a picture 30 mm wide), or null when it could not be read.
    /// </summary>
    async Task<(double W, double H)?> LoadImageFile(ImageElement image, string path)
    {
        try
        {
            if (PdfImageImporter.IsPdf(path))
            {
                var page = await PdfImageImporter.RenderFirstPageAsync(path);
                image.SourcePath = null;
                image.PdfData = Convert.ToBase64String(await File.ReadAllBytesAsync(path));
                image.PdfPageIndex = 0;
                image.ImageData = Convert.ToBase64String(page.Png);
                return (page.WidthMm, page.HeightMm);
            }
            LabelRenderer.InvalidateImageCache(path);
            image.ImageData = null;
            image.PdfData = null;
            image.SourcePath = path;
            return PictureSizeMm(image) ?? throw new InvalidDataException("The file is not a picture this program can read.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not read {Path.GetFileName(path)}.\n\n{ex.Message}", "Image",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    /// <summary>30 mm wide and as high as the picture's proportions ask; null when the picture can't be read.</summary>
    static (double W, double H)? PictureSizeMm(ImageElement image) =>
        LabelRenderer.GetEffectivePixelSize(image) is { W: > 0 } px ? (30, Math.Round(30.0 * px.H / px.W, 2)) : null;

    // ───── Select, move, delete ─────

    /// <summary>The topmost element whose box holds the point (mm), hidden ones included so they can be found again.</summary>
    LabelElement? ElementAt(Point mm) => _vm.Template.Elements.LastOrDefault(el =>
        mm.X >= el.XMm && mm.X <= el.XMm + el.WidthMm && mm.Y >= el.YMm && mm.Y <= el.YMm + el.HeightMm);

    Point PointerMm(MouseEventArgs e)
    {
        var p = e.GetPosition(LabelCanvas);
        return new Point(p.X / ScreenPerMm, p.Y / ScreenPerMm);
    }

    double Snap(double mm) => _vm.SnapEnabled ? Math.Round(mm / SnapMm) * SnapMm : Math.Round(mm, 2);

    void LabelCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Focus first, so a property being typed is written to the element it belongs to.
        LabelCanvas.Focus();
        var at = PointerMm(e);
        var element = ElementAt(at);
        _vm.SelectedElement = element;
        if (element is null) return;
        _drag = (at, element.XMm, element.YMm);
        LabelCanvas.CaptureMouse();
        e.Handled = true;
    }

    void LabelCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_drag is not { } drag || _vm.SelectedElement is not { } element) return;
        var at = PointerMm(e);
        // Capturing the mouse raises a move where the drag started: a click alone leaves the element where it is.
        if (at == drag.Start) return;
        element.XMm = Snap(drag.X + at.X - drag.Start.X);
        element.YMm = Snap(drag.Y + at.Y - drag.Start.Y);
    }

    void LabelCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _drag = null;
        LabelCanvas.ReleaseMouseCapture();
    }

    /// <summary>Delete removes the selected element; the arrow keys nudge it by the snap grid (0.1 mm with snapping off).</summary>
    void LabelCanvas_KeyDown(object sender, KeyEventArgs e)
    {
        if (_vm.SelectedElement is not { } element) return;
        double step = _vm.SnapEnabled ? SnapMm : 0.1;
        switch (e.Key)
        {
            case Key.Delete: DeleteSelected(); break;
            case Key.Left: element.XMm = Snap(element.XMm - step); break;
            case Key.Right: element.XMm = Snap(element.XMm + step); break;
            case Key.Up: element.YMm = Snap(element.YMm - step); break;
            case Key.Down: element.YMm = Snap(element.YMm + step); break;
            default: return;
        }
        e.Handled = true;
    }

    void DeleteElement_Click(object sender, RoutedEventArgs e) => DeleteSelected();

    void DeleteSelected()
    {
        if (_vm.SelectedElement is not { } element) return;
        _vm.SelectedElement = null;
        _vm.Template.Elements.Remove(element);
    }

    void AlignElements_Click(object sender, RoutedEventArgs e) =>
        new AlignElementsWindow(_vm.Template, _vm.SelectedElement) { Owner = this }.ShowDialog();

    /// <summary>
    /// After every redraw and selection change: the frame round the selected element, the panel
    /// sections for its kind, and what the panel reports (spot layer, text size, barcode value).
    /// </summary>
    partial void AfterRedraw()
    {
        if (!LabelCanvas.Children.Contains(_selectionFrame)) LabelCanvas.Children.Add(_selectionFrame);
        var element = _vm.SelectedElement;
        _selectionFrame.Visibility = ElementPanel.Visibility = element is null ? Visibility.Collapsed : Visibility.Visible;
        NoSelectionText.Visibility = element is null ? Visibility.Visible : Visibility.Collapsed;
        if (element is null) return;

        Canvas.SetLeft(_selectionFrame, element.XMm * ScreenPerMm - 1);
        Canvas.SetTop(_selectionFrame, element.YMm * ScreenPerMm - 1);
        _selectionFrame.Width = Math.Max(0, element.WidthMm * ScreenPerMm) + 2;
        _selectionFrame.Height = Math.Max(0, element.HeightMm * ScreenPerMm) + 2;

        ElementKindText.Text = element.GetType().Name.Replace("Element", "");
        TextSection.Visibility = element is TextElement ? Visibility.Visible : Visibility.Collapsed;
        BarcodeSection.Visibility = element is BarcodeElement ? Visibility.Visible : Visibility.Collapsed;
        ImageSection.Visibility = element is ImageElement ? Visibility.Visible : Visibility.Collapsed;
        PlaceholderRow.Visibility = element is PlaceholderElement ? Visibility.Visible : Visibility.Collapsed;
        ShapeSection.Visibility = element is ShapeElement ? Visibility.Visible : Visibility.Collapsed;
        SpotHintText.Text = PrinterCapabilities.SpotHint(AppSettings.Current.TargetPrinter);

        switch (element)
        {
            case TextElement text:
                var (pt, sizeMm, overflows) = LabelRenderer.MeasureText(text);
                TextMeasureText.Text = $"Prints at {pt:0.#} pt, letters about {sizeMm:0.0} mm high." +
                                       (overflows ? " The text does not fit its box." : "");
                break;
            case BarcodeElement barcode:
                var value = LabelRenderer.DesignContext?.Resolve(barcode.Binding, barcode.Value) ?? barcode.Value;
                BarcodeRenderer.Render(barcode.Symbology, value, 200, 100, out var error);
                BarcodeErrorText.Text = error ?? "";
                break;
            case ImageElement image:
                EmbeddedText.Text = !string.IsNullOrEmpty(image.PdfData) ? "PDF embedded in the label."
                    : !string.IsNullOrEmpty(image.ImageData) ? "Picture embedded in the label." : "";
                break;
        }
    }

    void ElementPanel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) => AfterRedraw();

    // ───── Properties panel ─────

    void RefreshFonts_Click(object sender, RoutedEventArgs e) => _vm.RefreshFonts();

    /// <summary>
    /// Opens the colour picker for the selected element's colour member the button's Tag names, and
    /// sets what was chosen (Clear gives null: no fill, no tint, or the member's own default).
    /// </summary>
    void PickColour_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedElement is not { } element) return;
        var property = element.GetType().GetProperty((string)((FrameworkElement)sender).Tag)!;
        var picker = new ColourPickerWindow(property.GetValue(element) as string ?? "") { Owner = this };
        if (picker.ShowDialog() == true && picker.SelectedHex is { } hex)
            property.SetValue(element, hex.Length == 0 ? null : hex);
    }

    /// <summary>Ticks the values of the "show when" column out of the data's own values.</summary>
    void PickShowWhen_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedElement is not { } element) return;
        if (string.IsNullOrWhiteSpace(element.ShowWhenColumn))
        {
            MessageBox.Show(this, "Choose the column first.", "Show when", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var data = _vm.Data;
        IEnumerable<string> values = data is null ? [] : Enumerable.Range(0, data.Rows.Count).Select(row => data.GetValue(row, element.ShowWhenColumn) ?? "");
        var picker = new PickValuesWindow(element.ShowWhenColumn, values, (element.ShowWhenValues ?? "").Split(',')) { Owner = this };
        if (picker.ShowDialog() == true) element.ShowWhenValues = picker.Result;
    }

    /// <summary>Replaces the picture of the selected image element, keeping its box.</summary>
    async void BrowseImage_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedElement is not ImageElement image) return;
        var dialog = new OpenFileDialog { Filter = ImageFileFilter, Title = "Choose the picture" };
        if (dialog.ShowDialog(this) == true) await LoadImageFile(image, dialog.FileName);
    }

    /// <summary>A new page number for a PDF-backed image renders that page into its picture.</summary>
    async void PdfPage_SourceUpdated(object? sender, DataTransferEventArgs e)
    {
        if (_vm.SelectedElement is not ImageElement { PdfData: { Length: > 0 } pdf } image) return;
        double pxPerMm = PdfImageImporter.ImportDpi / 25.4;
        var png = await PdfImageImporter.RenderPageAtSizeAsync(Convert.FromBase64String(pdf), image.PdfPageIndex,
            (uint)Math.Min(PdfImageImporter.MaxRenderPx, image.WidthMm * pxPerMm), (uint)Math.Min(PdfImageImporter.MaxRenderPx, image.HeightMm * pxPerMm));
        image.ImageData = Convert.ToBase64String(png);
    }

    // ───── Eyedropper ─────

    /// <summary>Lets the eyedropper read the designer's artwork once the panel is on screen.</summary>
    void ElementPanel_Loaded(object sender, RoutedEventArgs e) => EyedropperOverlay.ArtworkSource = ArtworkAt;

    /// <summary>
    /// The colour of the picture's own pixels under a screen point, averaged over span × span source
    /// pixels, when the eyedropper covers the designer, the topmost element there is an unrotated
    /// image and those pixels are opaque; null elsewhere, so the eyedropper reads the screen instead.
    /// </summary>
    Color? ArtworkAt(Point screen, int span)
    {
        if (!IsVisible || !OwnedWindows.OfType<EyedropperOverlay>().Any()) return null;
        var p = LabelCanvas.PointFromScreen(screen);
        var mm = new Point(p.X / ScreenPerMm, p.Y / ScreenPerMm);
        if (ElementAt(mm) is not ImageElement { Hidden: false, RotationDeg: 0 } image
            || LabelRenderer.SourceBitmapOf(image) is not { } src
            || LabelRenderer.SourcePixelAt(image, src, (mm.X - image.XMm) / image.WidthMm, (mm.Y - image.YMm) / image.HeightMm,
                   image.WidthMm, image.HeightMm) is not { } px)
            return null;
        var bgra = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        int x0 = Math.Clamp((int)px.X - span / 2, 0, src.PixelWidth - 1), y0 = Math.Clamp((int)px.Y - span / 2, 0, src.PixelHeight - 1);
        int w = Math.Min(span, src.PixelWidth - x0), h = Math.Min(span, src.PixelHeight - y0);
        var pixels = new byte[w * h * 4];
        bgra.CopyPixels(new Int32Rect(x0, y0, w, h), pixels, w * 4, 0);
        double b = 0, g = 0, r = 0;
        for (int i = 0; i < pixels.Length; i += 4) { if (pixels[i + 3] < 255) return null; b += pixels[i]; g += pixels[i + 1]; r += pixels[i + 2]; }
        int n = w * h;
        return Color.FromRgb((byte)Math.Round(r / n), (byte)Math.Round(g / n), (byte)Math.Round(b / n));
    }
}
