/*
 * Finds a print queue's port and uses it to read the physical printer's serial number. A TCP/IP
 * queue is read over the network and a USB queue through the USB reader. TryGetAsync tries
 * ResolveHost first and only tries ResolveUsbPort when no host comes back. Each resolver opens the
 * queue on the local print server by itself and returns null on any failure. Whatever the outcome,
 * the result goes into a process-wide cache keyed by queue name, so each queue is probed at most
 * once per key.
 */
using System.Collections.Concurrent;
using Microsoft.Win32;
using System.Printing;

namespace Bratedex.LabelStudio.Services;

/// <summary>
/// Reads a printer's own serial number by queue name, best-effort. A queue on a TCP/IP port is
/// queried at the printer's network address, a queue on a USB port through the USB reader; anything
/// else yields null. Results are cached per queue. Unknown never throws.
/// </summary>
public static class PrinterSerialLookup
{
    /// A printer that hasn't answered in this window just yields null rather than blocking for long.
    public static readonly TimeSpan Budget = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Case-insensitive on queue name, and null values are stored too, so the cache remembers a
    /// failed probe as well as a found serial.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string?> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A single reader instance is shared by every lookup.
    /// </summary>
    private static readonly Licensing.PrinterSerialReader Reader = new();

    public static async Task<string?> TryGetAsync(string? queueName)
    {
        // A blank name returns null without touching the cache.
        if (string.IsNullOrWhiteSpace(queueName))
            return null;
        // A hit returns at once, including a cached null, so a queue that failed earlier is not
        // queried again.
        if (Cache.TryGetValue(queueName, out string? cached))
            return cached;

        string? serial = null;
        try
        {
            // TCP/IP port → the network query at the printer's own address.
            if (ResolveHost(queueName) is { Length: > 0 } host)
            {
                using CancellationTokenSource cts = new(Budget);
                // The token source cancels after Budget (1.5 s), and the token is handed to the
                // read. A blank reply is turned into null so that only real serials are cached.
                serial = await Reader.ReadAsync(host, cts.Token);
                if (string.IsNullOrWhiteSpace(serial))
                    serial = null;
            }
            // USB port → the USB reader, addressed by the Windows USB port name.
            else if (ResolveUsbPort(queueName) is { } usbPort)
                serial = Licensing.UsbPrinterSerialReader.TryRead(usbPort);
        }
        catch
        {
            // Any exception from either branch, including one thrown when the token is cancelled,
            // ends as a null result.
            serial = null;
        }
        // Written on every path, success or not.
        Cache[queueName] = serial;
        return serial;
    }

    private static string? ResolveUsbPort(string queueName)
    {
        try
        {
            using LocalPrintServer server = new();
            using PrintQueue queue = new(server, queueName);
            string port = queue.QueuePort?.Name ?? "";
            // A port such as "USB001" is returned unchanged as the address for the USB reader; any
            // other port name gives null.
            return port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) ? port : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? ResolveHost(string queueName)
    {
        try
        {
            using LocalPrintServer server = new();
            using PrintQueue queue = new(server, queueName);
            // A queue with no port object ends up with an empty name and returns null just below.
            string port = queue.QueuePort?.Name ?? "";
            if (string.IsNullOrWhiteSpace(port))
                return null;

            // A Standard-TCP/IP port keeps its host in the registry; when there's no readable
            // HostName or IPAddress, a port NAMED like the target itself (plain "10.0.69.123", or the
            // classic "IP_10.0.69.123" port name) is the target address.
            string? hostName;
            // A null key, meaning the port is not a Standard TCP/IP port, leaves hostName null and
            // moves on to the name-based fallback.
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                       @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\" + port))
            {
                hostName = key?.GetValue("HostName") as string;
                if (string.IsNullOrWhiteSpace(hostName))
                    hostName = key?.GetValue("IPAddress") as string;
            }
            if (!string.IsNullOrWhiteSpace(hostName))
                return hostName;

            // Only a leading "IP_" is stripped; any other port name is tested as it stands.
            string candidate = port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase)
                ? port[3..]
                : port;
            // A candidate must contain a dot and hold only letters, digits, '-', '.' or '_'. So
            // "USB001" (no dot) and "LPT1:" (colon) both give null, which sends a USB queue on to
            // ResolveUsbPort.
            return candidate.Length > 0
                   && candidate.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_')
                   && candidate.Contains('.')
                ? candidate
                : null;
        }
        catch
        {
            return null;
        }                                                       // no queue/port → fall back
    }
}
