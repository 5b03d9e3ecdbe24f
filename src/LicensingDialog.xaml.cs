/*
 * Shows the current licence state in a tinted status box, reads a printer serial on request, and
 * passes the key, the printer address and that serial to StudioLicense.Current.Apply. The serial
 * found by ReadSerial_Click is kept in _lastSerial, and Apply_Click sends that value. Reading the
 * serial before applying lets the licence be checked against a known printer; applying without
 * reading sends null.
 */
using System.Windows;
using Bratedex.LabelStudio.Licensing;

namespace Bratedex.LabelStudio;

public partial class LicensingDialog : Window
{
    /// <summary>
    /// Last serial read. It is null until a read succeeds and goes back to null when a later read
    /// returns none.
    /// </summary>
    string? _lastSerial;

    public LicensingDialog()
    {
        InitializeComponent();

        // The address field starts from the licence's stored printer host, so a reopened dialog
        // reads from the same printer.
        var license = StudioLicense.Current;
        HostBox.Text       = license.PrinterHost;
        ShowStatus(license.Status);
    }

    void ShowStatus(LicenseStatus status)
    {
        StatusText.Text       = status.Message;
        // Licensed and not-enforced share one tint, trial has its own, and every other state falls
        // to the default tint.
        StatusBorder.Background = new System.Windows.Media.SolidColorBrush(status.State switch
        {
            LicenseState.Licensed or LicenseState.NotEnforced =>
                System.Windows.Media.Color.FromRgb(228, 243, 217),
            LicenseState.Trial =>
                System.Windows.Media.Color.FromRgb(255, 246, 220),
            _ =>
                System.Windows.Media.Color.FromRgb(251, 227, 227)
        });
    }

    async void ReadSerial_Click(object sender, RoutedEventArgs e)
    {
        var host = HostBox.Text.Trim();
        // The button is disabled while a read is in flight, so a second click cannot start an
        // overlapping read. The finally block turns it back on even when the read throws.
        ReadSerialButton.IsEnabled = false;

        try
        {
            // A typed address takes priority over the configured target printer.
            if (host.Length > 0)
            {
                SerialText.Text = $"Reading serial from {host}…";
                _lastSerial = await StudioLicense.Current.ReadSerialAsync(host);
                SerialText.Text = _lastSerial is null
                    ? $"Could not read a serial from {host}. Check the address and that the printer is on the network (SNMP, UDP 161)."
                    : $"Printer serial: {_lastSerial}   (select and copy, or Ctrl+C with this window focused)";
            }
            else
            {
                // No address given — ask the target printer instead.
                var target = Services.AppSettings.Current.TargetPrinter;
                SerialText.Text = $"Reading serial from the target printer ({target})…";
                // A blank target or the literal "Auto-detect" names no specific printer, so no
                // lookup is tried and the failure text is shown.
                _lastSerial = string.IsNullOrWhiteSpace(target) || target == "Auto-detect"
                    ? null
                    : await Services.PrinterSerialLookup.TryGetAsync(target);
                SerialText.Text = _lastSerial is null
                    ? $"Could not read a serial from the target printer. For a network printer, enter its IP address above; a USB printer must be connected and switched on."
                    : $"Printer serial: {_lastSerial}   (select and copy)";
            }
        }
        catch (Exception ex)
        {
            // The handler is async void, so an exception escaping it would reach no caller; its
            // message is shown in the serial field instead.
            SerialText.Text = $"Could not read the serial: {ex.Message}";
        }
        finally
        {
            ReadSerialButton.IsEnabled = true;
        }
    }

    void Apply_Click(object sender, RoutedEventArgs e)
    {
        var status = StudioLicense.Current.Apply(
            KeyBox.Text,
            HostBox.Text,
            _lastSerial);

        ShowStatus(status);

        // The note appears only when the key was accepted, is bound to a specific serial (not
        // blank and not "ANY" in any letter case), and no serial was read in this dialog, so the
        // binding could not be compared yet.
        if (status.State == LicenseState.Licensed &&
            !string.IsNullOrWhiteSpace(status.PrinterSerial) &&
            !string.Equals(status.PrinterSerial, "ANY", StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(_lastSerial))
        {
            MessageBox.Show(this,
                "The licence has been applied. Studio cannot currently see the printer's serial number — the licence works now, and the binding will be checked when the printer is visible. Use “Read serial” with the printer connected and on to confirm the pairing.",
                "Licence applied", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
