/*
 * Reads the serial number of a USB printer from what Windows records for it. Each USB printer port
 * has an interface key under the USB printing device class, named after the device's instance path
 * (USB#VID_xxxx&PID_xxxx#<serial>#{class}), whose Device Parameters give the port's base name and
 * number ("USB" and 1 for USB001). The serial is the instance part of that name.
 */
using Microsoft.Win32;

namespace Bratedex.LabelStudio.Licensing;

/// <summary>Finds the serial of the USB printer on a Windows USB port such as "USB001".</summary>
public static class UsbPrinterSerialReader
{
    const string UsbPrintInterfaces =
        @"SYSTEM\CurrentControlSet\Control\DeviceClasses\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}";

    /// <summary>Null off Windows, when no printer is recorded on that port, or when the device reports no serial.</summary>
    public static string? TryRead(string usbPort)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            using RegistryKey? interfaces = Registry.LocalMachine.OpenSubKey(UsbPrintInterfaces);
            foreach (string name in interfaces?.GetSubKeyNames() ?? [])
            {
                using RegistryKey? parameters = interfaces!.OpenSubKey(name + @"\#\Device Parameters");
                if (parameters?.GetValue("Base Name") is not string baseName
                    || parameters.GetValue("Port Number") is not int number
                    || !$"{baseName}{number:000}".Equals(usbPort, StringComparison.OrdinalIgnoreCase))
                    continue;
                // "##?#USB#VID_04B8&PID_0E28#<serial>#{class}": Windows makes up an instance id
                // holding '&' when the device reports no serial.
                string[] parts = name.Split('#');
                return parts.Length > 5 && parts[5].Length > 0 && !parts[5].Contains('&') ? parts[5] : null;
            }
        }
        catch { /* unreadable registry → no serial */ }
        return null;
    }
}
