/*
 * Covers the host window's content with a nearly transparent borderless window and reports the
 * colour under the pointer. A click stores it as #RRGGBB in PickedHex, while Escape closes with a
 * false result. The constructor captures the content into _shot once, so later changes in the host
 * are not seen. Each mouse move asks At for a colour, which first tries the static ArtworkSource
 * callback and otherwise reads _shot. At also records in _fromArtwork which source answered, for
 * the readout; the loupe always magnifies _shot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Bratedex.LabelStudio;

/// <summary>
/// Colour picker: freeze the host window's content as the backdrop, cover it with a border-less
/// crosshair overlay, and show the pixels under the cursor with a small zoom loupe.
/// Pixels are read from the window's own capture, converted from DIU to physical pixels by the
/// window's DPI, so the hex is the pixel under the pointer.
/// </summary>
public partial class EyedropperOverlay : Window
{
    private readonly RenderTargetBitmap _shot;   // host window frozen at overlay-open time
    /// <summary>
    /// Horizontal DPI scale of the host, used for both axes when mapping DIU to pixels of _shot.
    /// </summary>
    private readonly double _dpiScale;

    public string? PickedHex { get; private set; }

    /// <summary>Set by the host to map a pointer position to a colour out of the artwork. Returns null
    /// where there is no artwork, in which case the overlay falls back to _shot.</summary>
    public static Func<Point, int, Color?>? ArtworkSource { get; set; }

    /// <summary>Which pixels feed the colour: 1, 3 or 5 physical pixels square. Remembered for next time.</summary>
    public static int SampleSpan { get; set; } = 1;

    public EyedropperOverlay(Window source)
    {
        InitializeComponent();
        Owner = source;
        WindowStartupLocation = WindowStartupLocation.Manual;

        DpiScale dpi = VisualTreeHelper.GetDpi(source);
        _dpiScale = dpi.DpiScaleX;

        // Cover the source window (its content), in screen DIU.
        DependencyObject content = source.Content as FrameworkElement ?? source;
        // PointToScreen gives physical pixels, so dividing by the scale yields DIU for Left and
        // Top; e.g. an origin of 300,150 px at scale 1.5 places the overlay at 200,100.
        var origin = ((Visual)content).PointToScreen(new Point(0, 0));   // physical px
        Left = origin.X / dpi.DpiScaleX;
        Top = origin.Y / dpi.DpiScaleY;
        Width = ((FrameworkElement)content).ActualWidth;
        Height = ((FrameworkElement)content).ActualHeight;

        // Freeze the host window as the backdrop; samples are read from this capture, so the
        // picked hex is the pixel under the pointer.
        _shot = new RenderTargetBitmap(
            Math.Max(1, (int)Math.Round(((FrameworkElement)content).ActualWidth * dpi.DpiScaleX)),
            Math.Max(1, (int)Math.Round(((FrameworkElement)content).ActualHeight * dpi.DpiScaleY)),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        // The capture is the content's DIU size times the scale, rounded and at least 1, tagged
        // with the monitor's pixels per inch, so one bitmap pixel is one physical pixel.
        _shot.Render((Visual)content);
        _shot.Freeze();

        // A remembered span of 5 selects the third item, 3 the second, anything else point
        // sampling.
        SampleCombo.SelectedIndex = SampleSpan switch { 5 => 2, 3 => 1, _ => 0 };

        Loaded += (_, _) =>
        {
            // Runs after load because ActualHeight is known only then, keeping the hint 34 DIU
            // above the bottom edge; focusing lets Escape reach Overlay_KeyDown.
            Canvas.SetTop(Hint, ActualHeight - 34);
            Focus();
        };
    }

    /// <summary>The colour under a window-relative point: the artwork's pixels when the host can supply
    /// them, else the frozen window.</summary>
    private Color At(Point p)
    {
        var art = ArtworkSource;
        if (art != null)
        {
            // An exception from the host callback is swallowed and handled like a null result.
            try
            {
                // The callback receives screen coordinates, not window ones, plus the current
                // span.
                Color? c = art(PointToScreen(p), SampleSpan);
                if (c != null)
                {
                    _fromArtwork = true;
                    return c.Value;
                }
            }
            catch
            {
                // Fall through to the screen backdrop.
            }
        }

        _fromArtwork = false;
        return ScreenAt(p);
    }

    /// <summary>Pixel values from the window's own capture: WPF device-independent coords -> physical px.</summary>
    private Color ScreenAt(Point p)
    {
        // Truncates DIU to physical pixels and averages the SampleSpan × SampleSpan block centred
        // there, clamped into the capture, so points on or past an edge read the border pixels;
        // e.g. 100.6 DIU at scale 1.25 gives pixel 125.
        int x = (int)(p.X * _dpiScale) - SampleSpan / 2, y = (int)(p.Y * _dpiScale) - SampleSpan / 2;
        x = Math.Clamp(x, 0, _shot.PixelWidth - 1);
        y = Math.Clamp(y, 0, _shot.PixelHeight - 1);
        int w = Math.Min(SampleSpan, _shot.PixelWidth - x), h = Math.Min(SampleSpan, _shot.PixelHeight - y);
        var buffer = new byte[w * h * 4];
        _shot.CopyPixels(new System.Windows.Int32Rect(x, y, w, h), buffer, w * 4, 0);
        // Each pixel is B, G, R, then alpha (ignored).
        double b = 0, g = 0, r = 0;
        for (int i = 0; i < buffer.Length; i += 4) { b += buffer[i]; g += buffer[i + 1]; r += buffer[i + 2]; }
        int n = w * h;
        return Color.FromRgb((byte)Math.Round(r / n), (byte)Math.Round(g / n), (byte)Math.Round(b / n));
    }

    private void Overlay_MouseMove(object sender, MouseEventArgs e)
    {
        Point p = e.GetPosition(this);
        Color c = At(p);
        Swatch.Background = new SolidColorBrush(c);

        ShowLoupe(p);
        HexText.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        RgbText.Text = $"R {c.R}  G {c.G}  B {c.B}" + (_fromArtwork ? "   · from the artwork" : "   · from the screen");
        // Keeps the readout 18 DIU below and right of the pointer, but at least 190 DIU from the
        // right edge and 60 from the bottom, and never at a negative position.
        Canvas.SetLeft(Readout, Math.Min(p.X + 18, Math.Max(0, ActualWidth - 190)));
        Canvas.SetTop(Readout, Math.Min(p.Y + 18, Math.Max(0, ActualHeight - 60)));
    }

    /// <summary>
    /// Zoomed 9x9-physical-px magnifier of the captured window, centred under the pointer.
    /// </summary>
    private void ShowLoupe(Point p)
    {
        int cx = (int)(p.X * _dpiScale), cy = (int)(p.Y * _dpiScale);
        // Centres a 9x9 crop on the pointer's pixel, 4 on each side, clamped inside the capture;
        // e.g. pointer pixel 2 starts the crop at 0.
        int x = Math.Clamp(cx - 4, 0, Math.Max(0, _shot.PixelWidth - 9));
        int y = Math.Clamp(cy - 4, 0, Math.Max(0, _shot.PixelHeight - 9));
        // A capture narrower or shorter than 9 px gets no loupe update.
        if (_shot.PixelWidth < 9 || _shot.PixelHeight < 9) return;
        try
        {
            var crop = new CroppedBitmap(_shot, new System.Windows.Int32Rect(x, y, 9, 9));
            // Scaling by 7 makes 63 px, which the 45 DIU Loupe image shows with nearest-neighbour
            // scaling so each pixel stays a hard square.
            var big = new TransformedBitmap(crop, new ScaleTransform(7, 7));
            big.Freeze();
            Loupe.Source = big;
        }
        catch
        {
            // A failed crop clears the loupe instead of leaving an image for a different position.
            Loupe.Source = null;
        }
    }

    /// <summary>
    /// Written by every call to At and read by the mouse-move readout right after that call.
    /// </summary>
    private bool _fromArtwork;

    private void Overlay_Click(object sender, MouseButtonEventArgs e)
    {
        // The click uses the same lookup as the readout, so PickedHex matches the hex shown for
        // that position.
        Color c = At(e.GetPosition(this));
        PickedHex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        DialogResult = true;
    }

    private void Sample_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // An item whose Tag is absent or not an integer leaves SampleSpan unchanged; a valid one
        // is kept in the static property for later overlays.
        if (SampleCombo?.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: string tag } && int.TryParse(tag, out int span))
            SampleSpan = span;
    }

    private void Overlay_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes with a false result, and PickedHex stays null.
        if (e.Key == Key.Escape) DialogResult = false;
    }
}
