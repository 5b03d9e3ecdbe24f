/*
 * Sends label-printer settings and queries to a networked printer over raw TCP and reads the
 * replies back into a key/value map. Every public call opens its own connection through Connect,
 * which applies one timeout to connecting, sending and receiving. ApplyStoredSettings writes a
 * settings block, waits, then runs the standard query set on that same connection through QueryOn.
 * QuerySettings runs only queries. PrependJobSettings needs no connection: it builds a byte buffer
 * for a job sent some other way.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Bratedex.PrinterControl;

/// <summary>
/// Sends label-printer settings to a printer over raw TCP (port 9100 by default) and reads the
/// query responses back.
/// </summary>
public class PrinterSettingsClient(string host, int port = 9100, int timeoutMs = 5000)
{
    /// <summary>
    /// <paramref name="jobData"/> with the job settings block placed in front of it.
    /// </summary>
    public static byte[] PrependJobSettings(JobSettings settings, byte[] jobData)
    {
        // The result is the ASCII settings block followed by the job bytes unchanged, so a 20-byte
        // block and a 100-byte job give 120 bytes.
        var frame = Encoding.ASCII.GetBytes(EscLabel.BuildJobSettingsBlock(settings));
        var buf = new byte[frame.Length + jobData.Length];
        Buffer.BlockCopy(frame, 0, buf, 0, frame.Length);
        Buffer.BlockCopy(jobData, 0, buf, frame.Length, jobData.Length);
        return buf;
    }

    /// <summary>
    /// Applies stored settings to the printer, then reads the standard settings set back over the
    /// same connection.
    /// </summary>
    public Dictionary<string, string> ApplyStoredSettings(StoredSettings settings)
    {
        string packet = EscLabel.BuildStoredSettingsBlock(settings);
        using var client = Connect();
        using var stream = client.GetStream();

        Write(stream, packet);
        Thread.Sleep(500);   // give the printer time to take the stored settings
        return QueryOn(stream, EscLabel.Query.StandardSet);
    }

    /// <summary>
    /// Runs queries over one connection (defaults to the standard settings set) and
    /// returns last-wins responses keyed by command, e.g. <c>"CLM,F"</c>, <c>"CPC,Q"</c>.
    /// </summary>
    public Dictionary<string, string> QuerySettings(params string[] queries)
    {
        // An empty argument list falls back to the standard set, so calling with no arguments
        // still returns settings.
        if (queries.Length == 0) queries = EscLabel.Query.StandardSet;
        using var client = Connect();
        using var stream = client.GetStream();
        return QueryOn(stream, queries);
    }

    private TcpClient Connect()
    {
        var client = new TcpClient();
        // The connect attempt is awaited for at most timeoutMs; on timeout, or when the connect
        // fails, the half-open client is disposed before throwing.
        try
        {
            if (!client.ConnectAsync(host, port).Wait(timeoutMs))
            {
                client.Dispose();
                // Integer division gives whole seconds in the message, so 1500 ms reads as 1s.
                throw new TimeoutException($"Could not reach {host}:{port} within {timeoutMs / 1000}s.");
            }
        }
        catch { client.Dispose(); throw; }
        client.SendTimeout = timeoutMs;
        client.ReceiveTimeout = timeoutMs;
        return client;
    }

    /// <summary>
    /// Writes <paramref name="data"/> as ASCII in one burst and flushes the stream.
    /// </summary>
    private static void Write(NetworkStream stream, string data)
    {
        // Encoding.ASCII turns any non-ASCII character into '?', so packets must be plain ASCII.
        byte[] bytes = Encoding.ASCII.GetBytes(data);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    private Dictionary<string, string> QueryOn(NetworkStream stream, IEnumerable<string> queries)
    {
        // Keys match case-insensitively, and a later line for the same key overwrites an earlier
        // one.
        var answers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var buf = new byte[4096];

        foreach (string cmd in queries)
        {
            Write(stream, cmd + "\n");

            string response = "";
            // Each command gets its own deadline, so N queries to a silent printer can take about
            // N × timeoutMs.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                // Reading only when data is waiting, and otherwise sleeping 50 ms, keeps the loop
                // checking the deadline instead of blocking in Read.
                if (stream.DataAvailable)
                {
                    int n = stream.Read(buf, 0, buf.Length);
                    if (n > 0) response += Encoding.ASCII.GetString(buf, 0, n);
                    if (response.Contains('\n')) break;             // whole-line answer
                    if (response.Contains("^S(")) break;            // a capture block — done
                }
                else
                {
                    Thread.Sleep(50);
                }
            }

            // A reply that timed out gives only its partial lines or none; blank lines are skipped
            // and lines that do not parse to a key/value pair are dropped.
            foreach (string line in response.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                if (EscLabel.ParseResponse(line) is var (key, value))
                    answers[key] = value;
            }
        }

        return answers;
    }
}
