/*
 * Opens a TCP connection to a printer and writes a command string to it as UTF-8 bytes, on the
 * port the caller passes (DefaultPort, 9100, is the usual one).
 */
using System.Net.Sockets;
using System.Text;

namespace Bratedex.LabelStudio.Services;

/// <summary>
/// Sends a text command stream to a printer's raw socket port — port 9100 by default.
/// </summary>
public static class RawPrinterClient
{
    public const int DefaultPort = 9100;

    /// Blocking; the caller is responsible for running it off the UI thread and surfacing any exception.
    public static void Send(string host, int port, string zpl, int timeoutMs = 5000)
    {
        // GetBytes emits no byte-order mark, so the printer receives only the command text.
        byte[] bytes = Encoding.UTF8.GetBytes(zpl);
        using TcpClient client = new();
        // TcpClient.Connect has no timeout — wait on the async connect with a bounded window instead.
        if (!client.ConnectAsync(host, port).Wait(timeoutMs))
            throw new TimeoutException($"Could not reach {host}:{port} within {timeoutMs / 1000}s. Check the address and that the printer/Agent is listening.");

        // Set after connecting; it bounds the blocking Write below.
        client.SendTimeout = timeoutMs;
        using NetworkStream stream = client.GetStream();
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }
}
