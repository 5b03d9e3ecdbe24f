/*
 * Lists video capture devices through Windows Runtime enumeration and shows the capture dialog
 * with the remembered camera id. After the dialog is confirmed, it stores or clears that id and
 * returns the dialog's photo bytes. It returns null when there is no camera, on cancel, or on any
 * error, and shows a warning box when there is no camera or an error occurs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Windows.Devices.Enumeration;

namespace Bratedex.LabelStudio.Services
{
    /// <summary>Shows <see cref="CaptureWindow"/> for the connected cameras, remembers the
    /// chosen camera in <see cref="AppSettings"/> when asked to, and returns the captured
    /// photo bytes.</summary>
    public static class CameraCapture
    {
        public static async Task<byte[]?> TryCaptureJpegAsync(Window owner, bool forceChooser = false)
        {
            try
            {
                var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
                if (devices.Count == 0)
                {
                    MessageBox.Show(owner,
                        "No camera was found. Connect a camera (or check it is enabled in Windows) and try again — or browse to a photo file instead.",
                        "Capture photo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }

                // Each device becomes a (Name, Id) pair, and the dialog receives them in
                // enumeration order.
                var cameras = devices.Select(d => (d.Name, d.Id)).ToList();

                var win = new CaptureWindow(cameras, AppSettings.Current.PreferredCameraId) { Owner = owner };
                if (win.ShowDialog() != true) return null;

                // Unticking remember clears the stored id instead of keeping the old one. The file
                // is written only when the value changes, so choosing the already-saved camera
                // with remember ticked writes nothing.
                var savedPref = win.RememberChoice ? win.SelectedCameraId : null;
                if (AppSettings.Current.PreferredCameraId != savedPref)
                {
                    AppSettings.Current.PreferredCameraId = savedPref;
                    AppSettings.Save();
                }

                return win.Photo;
            }
            catch (Exception ex)
            {
                // Any exception from enumeration, the dialog or saving ends up here, and the box
                // adds the exception's own message to the fixed advice.
                MessageBox.Show(owner, $"Could not open the camera — check it is connected and that Windows camera privacy settings allow desktop apps. {ex.Message}",
                    "Capture photo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }
    }
}
