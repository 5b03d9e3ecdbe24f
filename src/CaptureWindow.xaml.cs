/*
 * Runs a camera dialog: the constructor fills the camera list and preselects the preferred id,
 * Loaded starts capture, and each later camera change restarts it through StartAsync, which first
 * tears down the previous session with StopAsync. Frames arrive on the reader's own thread and are
 * only converted and parked in _latestFrame under _frameLock, while a 40 ms UI-thread timer takes
 * that frame and copies its pixels into a WriteableBitmap. Capture_Click takes the same parked
 * frame, or asks MediaCapture for a still when there is none, encodes it to JPEG in memory and
 * sets DialogResult. Closing the window stops the timer and releases the camera.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using MediaFrameReader = Windows.Media.Capture.Frames.MediaFrameReader;
using BitmapEncoder = Windows.Graphics.Imaging.BitmapEncoder;

namespace Bratedex.LabelStudio;

/// <summary>
/// Minimal camera capture UI: camera dropdown + mirror toggle, a smooth
/// live preview, and a Capture button. The camera is released when the window closes so
/// other apps (Teams) can use it. The photo is returned as JPEG bytes and never touches disk.
/// </summary>
public partial class CaptureWindow : Window
{
    /// <summary>
    /// Name is what the combo shows through DisplayMemberPath, and Id is passed on as VideoDeviceId
    /// and SelectedCameraId.
    /// </summary>
    record CameraItem(string Name, string Id);

    MediaCapture? _capture;
    MediaFrameReader? _reader;
    readonly object _frameLock = new();
    /// <summary>
    /// Holds at most one converted frame; whoever takes it out (paint tick, Capture_Click or
    /// StopAsync) sets it to null under _frameLock and then owns its disposal.
    /// </summary>
    SoftwareBitmap? _latestFrame;
    /// <summary>
    /// Reused across ticks and rebuilt only when the frame size changes.
    /// </summary>
    WriteableBitmap? _display;
    readonly DispatcherTimer _paint;
    /// <summary>
    /// Held by StartAsync from its first step to its last, and by the close for good.
    /// </summary>
    readonly SemaphoreSlim _switching = new(1, 1);
    /// <summary>
    /// Lets a tick that was already queued return without touching the preview once the window has
    /// closed.
    /// </summary>
    bool _closing;

    /// <summary>The photo the user chose (set by Capture); it is encoded in memory, so dismissing the window never leaves files behind on the user's PC.</summary>
    public byte[]? Photo { get; private set; }
    /// <summary>The camera the user settled on, so the caller can remember it for next time.</summary>
    public string? SelectedCameraId { get; private set; }
    /// <summary>Whether the user asked to remember the camera choice for next time.</summary>
    public bool RememberChoice { get; private set; }

    public CaptureWindow(IReadOnlyList<(string Name, string Id)> cameras, string? preferredId)
    {
        InitializeComponent();
        var items = cameras.Select(c => new CameraItem(c.Name, c.Id)).ToList();
        CameraCombo.ItemsSource = items;
        // FindIndex gives -1 when preferredId is null or not listed, and Math.Max turns that into
        // 0, so the first camera is chosen; a preferred id at position 2 selects index 2. This
        // fires Camera_Changed before Loaded, which it ignores.
        CameraCombo.SelectedIndex = Math.Max(0, items.FindIndex(i => i.Id == preferredId));
        // Ticked whenever a preferred id was passed, even one that is not in the list.
        RememberCheck.IsChecked = preferredId != null;
        // Render the preview on a fixed UI-thread tick instead of letting the capture
        // callbacks paint from their own cadence (they run on unrelated timers, which is
        // exactly what reads as stutter).
        _paint = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        // 40 ms means at most 25 painted frames per second; newer frames arriving in between
        // replace older ones.
        _paint.Tick += (_, _) => PaintLatestFrame();

        Loaded += async (_, _) => await StartAsync();
        // Release the camera as soon as the window has closed, so other apps can grab it.
        Closed += async (_, _) =>
        {
            // Set before awaiting StopAsync so ticks dispatched meanwhile return early. A start
            // still under way finishes first, so its camera is the one released, and the gate is
            // kept, so no later start runs.
            _closing = true;
            await _switching.WaitAsync();
            _paint.Stop();
            await StopAsync();
        };
    }

    /// <summary>
    /// The status text stays visible on every early return or failure; only the first painted frame
    /// hides it.
    /// </summary>
    async Task StartAsync()
    {
        // One start at a time: a camera switch, or the close, waits for the start before it,
        // so no capture or reader is left running behind a newer one.
        await _switching.WaitAsync();
        try
        {
            // Stop first in case the user just switched cameras.
            await StopAsync();
            var cam = CameraCombo.SelectedItem as CameraItem;
            if (cam == null) return;
            StatusText.Visibility = Visibility.Visible;
            StatusText.Text = "Starting camera…";
            PreviewImage.Source = null; // old pixels under the new camera's frame sizes are a mess
            // Nulling _display forces PaintLatestFrame to build a new bitmap for the new camera.
            _display = null;
            try
            {
                _capture = new MediaCapture();
                await _capture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = cam.Id,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu
                });
                // Prefer the color stream; some cameras (Brio 505) expose a separate infrared
                // stream alongside — showing that as "the preview" would be wrong.
                var source = _capture.FrameSources.Values.FirstOrDefault(
                                 s => s.Info.MediaStreamType == MediaStreamType.VideoPreview)
                          ?? _capture.FrameSources.Values.FirstOrDefault(
                                 s => s.Info.MediaStreamType == MediaStreamType.VideoRecord);
                // The timer is never started here, but _capture stays initialized, so Capture_Click
                // falls back to CapturePhotoToStreamAsync.
                if (source is null)
                {
                    StatusText.Text = "Live preview not available on this camera — Capture still works.";
                    return;
                }
                _reader = await _capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
                _reader.FrameArrived += Reader_FrameArrived;
                await _reader.StartAsync();
                // Started only after the reader is running, so ticks have frames to paint.
                _paint.Start();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Camera unavailable — check connection and Windows camera privacy settings for desktop apps. " + ex.Message;
            }
        }
        finally { _switching.Release(); }
    }

    /// <summary>
    /// Each field is nulled after release, so a second call does nothing. The handler is detached
    /// before StopAsync so this reader parks no further frames, and a frame still parked is
    /// disposed under the lock.
    /// </summary>
    async Task StopAsync()
    {
        try
        {
            if (_reader != null)
            {
                _reader.FrameArrived -= Reader_FrameArrived;
                await _reader.StopAsync();
                _reader.Dispose();
                _reader = null;
            }
            _capture?.Dispose();
            _capture = null;
            lock (_frameLock)
            {
                _latestFrame?.Dispose();
                _latestFrame = null;
            }
        }
        catch { /* window may already be gone */ }
    }

    void Reader_FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Touch no UI here — only hand the newest frame over; the timer paints it.
        using var frame = sender.TryAcquireLatestFrame();
        // TryAcquireLatestFrame can return null, and a frame may carry no SoftwareBitmap; either
        // way the arrival is dropped.
        var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
        if (bitmap == null) return;
        // Converted copy is ours to dispose, independent of the frame lifetime.
        var copy = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        lock (_frameLock)
        {
            // An unpainted older frame is disposed, so the store only ever keeps the newest one.
            _latestFrame?.Dispose();
            _latestFrame = copy;
        }
    }

    void PaintLatestFrame()
    {
        if (_closing) return;
        SoftwareBitmap frame;
        lock (_frameLock)
        {
            if (_latestFrame == null) return;
            frame = _latestFrame;
            // Taking the frame empties the store; a tick with no new frame returns above and the
            // last image stays on screen.
            _latestFrame = null;
        }
        using (frame)
        {
            // For a 1280×720 frame the bitmap is 1280×720 Pbgra32, the stride w*4 is 5120 bytes
            // and the buffer holds 1280*720*4 = 3,686,400 bytes.
            int w = frame.PixelWidth, h = frame.PixelHeight;
            if (_display == null || _display.PixelWidth != w || _display.PixelHeight != h)
            {
                // Pbgra32 matches the Bgra8 premultiplied layout produced in Reader_FrameArrived,
                // so the bytes are copied without conversion.
                _display = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
                PreviewImage.Source = _display;
                StatusText.Visibility = Visibility.Collapsed;
            }
            var buffer = new Windows.Storage.Streams.Buffer((uint)(w * h * 4));
            frame.CopyToBuffer(buffer);
            _display.WritePixels(new Int32Rect(0, 0, w, h), buffer.ToArray(), w * 4, 0);
        }
    }

    async void Camera_Changed(object sender, RoutedEventArgs e)
    {
        // Selection changes made by the constructor arrive before the window is loaded and are
        // skipped; Loaded starts the first camera.
        if (IsLoaded) await StartAsync();
    }

    void Mirror_Changed(object sender, RoutedEventArgs e)
    {
        // ScaleX -1 flips the preview around its center (RenderTransformOrigin 0.5,0.5); only the
        // on-screen image is flipped, and the captured frame is encoded unmirrored.
        if (MirrorTransform != null) MirrorTransform.ScaleX = MirrorCheck.IsChecked == true ? -1 : 1;
    }

    async void Capture_Click(object sender, RoutedEventArgs e)
    {
        // Recorded before capturing, so these values are set even if capture fails.
        SelectedCameraId = (CameraCombo.SelectedItem as CameraItem)?.Id;
        RememberChoice = RememberCheck.IsChecked == true;
        // Grab the frame the timer would paint next, straight from the frame store — no need
        // to wait out the paint tick (Reader_FrameArrived only hands frames over, so the newest
        // one is still sitting there). The camera stays up until the window closes.
        SoftwareBitmap? snap;
        lock (_frameLock)
        {
            snap = _latestFrame;
            _latestFrame = null;
        }
        // _display being set means the preview was running and the timer just took the frame; 80
        // ms is two paint intervals, and if the timer takes the next frame first, snap stays null
        // and the still-photo fallback runs.
        if (snap == null && _display != null)
        {
            await Task.Delay(80); // the timer just painted the newest frame; wait for the next one
            lock (_frameLock)
            {
                snap = _latestFrame;
                _latestFrame = null;
            }
        }
        try
        {
            if (snap != null)
            {
                // Disposes the taken frame once it has been encoded.
                using var snap2 = snap;
                using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream);
                encoder.SetSoftwareBitmap(snap2);
                await encoder.FlushAsync();
                // The encoder leaves the position at the end, so it is rewound before the whole
                // stream is read back.
                stream.Seek(0);
                var bytes = new byte[stream.Size];
                using var reader = new Windows.Storage.Streams.DataReader(stream);
                await reader.LoadAsync((uint)stream.Size);
                reader.ReadBytes(bytes);
                Photo = bytes;
            }
            else if (_capture != null)
            {
                // Fallback: camera without a preview stream — ask MediaCapture directly.
                using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                // Asks the camera for a JPEG still when no preview frame was available.
                await _capture.CapturePhotoToStreamAsync(ImageEncodingProperties.CreateJpeg(), stream);
                stream.Seek(0);
                var bytes = new byte[stream.Size];
                using var reader = new Windows.Storage.Streams.DataReader(stream);
                await reader.LoadAsync((uint)stream.Size);
                reader.ReadBytes(bytes);
                Photo = bytes;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not capture the photo. " + ex.Message,
                "Capture photo", MessageBoxButton.OK, MessageBoxImage.Warning);
            // The window stays open after a failure, so the user can try again.
            return;
        }
        // Setting DialogResult closes the window, which fires the Closed handler that releases the camera.
        DialogResult = Photo != null;
    }
}
