/*
 * Sends raw bytes to a Windows print queue and lists the queues the user can print to, both
 * through winspool.drv P/Invoke. Send opens the queue, then starts a document and a page. It
 * copies the bytes into unmanaged memory, writes them and closes everything in reverse order, with
 * each step in its own try/finally. ListQueues uses the two-call EnumPrinters pattern: it asks for
 * the needed size, then fills one unmanaged buffer and reads the names out of it. QueueExists
 * builds on ListQueues.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace Bratedex.PrinterControl;

/// <summary>
/// Sends raw bytes to a Windows print queue through winspool.drv as a "RAW" datatype job.
/// </summary>
public static class RawPrinterQueue
{
    /// <summary>
    /// Writes <paramref name="data"/> to the named print queue as a RAW job. Throws on Win32
    /// failure (queue missing, access denied, etc.) with the Win32 error attached.
    /// </summary>
    public static void Send(string queueName, byte[] data, string documentName = "BRATEDEX Label Job")
    {
        // Checks run before any handle is opened, so bad arguments never leave a queue open.
        if (string.IsNullOrWhiteSpace(queueName))
            throw new ArgumentException("Print queue name is empty.", nameof(queueName));
        if (data == null || data.Length == 0)
            throw new ArgumentException("No data to send.", nameof(data));

        // SetLastError on the import is what lets Marshal.GetLastWin32Error report this call's
        // failure code.
        if (!OpenPrinter(queueName, out IntPtr hPrinter, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not open print queue \"{queueName}\".");

        try
        {
            // The "RAW" datatype tells the spooler to pass the bytes to the printer without
            // rendering them; a null output file means the job goes to the queue's port.
            var doc = new DOC_INFO_1
            {
                pDocName = documentName,
                pOutputFile = null,
                pDatatype = "RAW",
            };

            // StartDocPrinter returns a job id, and zero means failure; level 1 matches the
            // DOC_INFO_1 structure passed.
            if (StartDocPrinter(hPrinter, 1, ref doc) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not start a RAW document on \"{queueName}\".");

            try
            {
                // Each Start call sits outside the try whose finally runs its matching End call,
                // so End runs only after a successful Start: page, then document, then the printer
                // handle.
                if (!StartPagePrinter(hPrinter))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not start the page on \"{queueName}\".");

                try
                {
                    // WritePrinter takes a pointer, so the managed array is copied into unmanaged
                    // memory that the inner finally always frees.
                    IntPtr p = Marshal.AllocHGlobal(data.Length);
                    try
                    {
                        Marshal.Copy(data, 0, p, data.Length);
                        // A short write counts as failure even when the call returns true; the
                        // message shows the count, for example "(512 of 1024 bytes)".
                        if (!WritePrinter(hPrinter, p, data.Length, out int written) || written != data.Length)
                            throw new Win32Exception(Marshal.GetLastWin32Error(),
                                $"Write to \"{queueName}\" failed ({written} of {data.Length} bytes).");
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(p);
                    }
                }
                finally
                {
                    EndPagePrinter(hPrinter);
                }
            }
            finally
            {
                EndDocPrinter(hPrinter);
            }
        }
        finally
        {
            ClosePrinter(hPrinter);
        }
    }

    /// <summary>Lists the Windows print queue names currently connected (local + network), sorted.</summary>
    public static string[] ListQueues()
    {
        try
        {
            // LOCAL | CONNECTIONS (2 | 4 = 6) covers installed queues plus connected network
            // queues.
            const uint flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
            // The first call passes no buffer only to learn the byte size needed; its return value
            // is ignored because it is expected to fail for lack of space.
            EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out uint needed, out _);
            if (needed == 0) return Array.Empty<string>();

            // Level 4 fills PRINTER_INFO_4 records at the start of the buffer, and the name
            // strings they point to are stored in the same buffer.
            IntPtr buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!EnumPrinters(flags, null, 4, buffer, needed, out _, out uint returned))
                    return Array.Empty<string>();

                var names = new List<string>((int)returned);
                int size = Marshal.SizeOf<PRINTER_INFO_4>();
                for (uint i = 0; i < returned; i++)
                {
                    // Records are read by stride, at the buffer start plus i × the record size.
                    var info = Marshal.PtrToStructure<PRINTER_INFO_4>(buffer + (int)(i * size));
                    // The names are copied out before the finally frees the buffer their pointers
                    // reference.
                    string? n = Marshal.PtrToStringUni(info.pPrinterName);
                    if (!string.IsNullOrWhiteSpace(n)) names.Add(n);
                }
                names.Sort(StringComparer.OrdinalIgnoreCase);
                return names.ToArray();
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
            // Any failure gives an empty list, the same result as having no printers.
            return Array.Empty<string>();
        }
    }

    /// <summary>True if a connected Windows print queue has the name <paramref name="queueName"/> (case-insensitive).</summary>
    public static bool QueueExists(string queueName) =>
        !string.IsNullOrWhiteSpace(queueName) &&
        ListQueues().Any(q => string.Equals(q, queueName.Trim(), StringComparison.OrdinalIgnoreCase));

    // ------------------------------------------------------------------
    // winspool.drv P/Invoke
    // ------------------------------------------------------------------

    private const uint PRINTER_ENUM_LOCAL = 0x00000002;
    private const uint PRINTER_ENUM_CONNECTIONS = 0x00000004;

    /// <summary>
    /// Unicode layout with LPWStr fields matches the wide-character DOC_INFO_1 used by the Unicode
    /// StartDocPrinter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOC_INFO_1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDatatype;
    }

    /// <summary>
    /// Field order and types must match the native PRINTER_INFO_4 exactly, because records are read
    /// by position using this struct's size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_4
    {
        public IntPtr pPrinterName;
        public IntPtr pServerName;
        public uint Attributes;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint StartDocPrinter(IntPtr hPrinter, int level, ref DOC_INFO_1 di);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(uint flags, string? name, uint level, IntPtr pPrinterEnum, uint cbBuf,
        out uint pcbNeeded, out uint pcReturned);
}
