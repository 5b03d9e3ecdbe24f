/*
 * The ColorWorks printer protocols against peers started here on 127.0.0.1: the job settings
 * block put in front of ZPL and its model checks, reading settings back with ~H queries, applying
 * stored settings, and sending raw ZPL over TCP.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Bratedex.LabelStudio.Services;
using Bratedex.PrinterControl;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

public class PrinterControlTests
{
    /// <summary>
    /// A printer on an ephemeral port that takes one connection, answers each ~H(key line with
    /// ^S(key,value when it knows the key, and hands back every line it received.
    /// </summary>
    static (int Port, Task<List<string>> Received) FakePrinter(Dictionary<string, string> answers)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            listener.Stop();
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII);
            var lines = new List<string>();
            while (await reader.ReadLineAsync() is { } line)
            {
                lines.Add(line);
                if (line.StartsWith("~H(") && answers.TryGetValue(line[3..], out var value))
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"^S({line[3..]},{value}\n"));
            }
            return lines;
        });
        return (((IPEndPoint)listener.LocalEndpoint).Port, received);
    }

    [Fact]
    public void JobSettingsBlock_IsWrittenAtTheNativeResolution()
    {
        // As ZplExportWindow builds it: FormatDpi is never set, so every dot count is at 600 dpi.
        var settings = new JobSettings { ZplGridDpi = 200, WidthMm = 50, LengthMm = 30, GapBetweenLabelsMm = 3, LeftGapMm = 2, Quality = PrintQuality.Normal };
        Assert.Equal("^XA^S(CLR,R,600^S(CLR,P,600^S(CLR,Z,200^S(CLS,P,1181^S(CLS,L,709^S(CLS,C,71^S(CLS,G,48^S(CPC,Q,N^XZ\n",
            EscLabel.BuildJobSettingsBlock(settings));
    }

    [Fact]
    public void ValidateJobSettings_RefusesWhatTheModelCannotDo()
    {
        var fits = new JobSettings { WidthMm = 50, LengthMm = 30, GapBetweenLabelsMm = 3, LeftGapMm = 2, Coating = MediaCoatingType.GlossyPaper, Quality = PrintQuality.Quality };
        Assert.Empty(EscLabel.ValidateJobSettings(fits, MediaForm.DieCutLabel));

        Assert.Equal("Media form Tag is not supported on the CW-C4000 series; validating against die-cut label ranges instead.",
            Assert.Single(EscLabel.ValidateJobSettings(new JobSettings { WidthMm = 50 }, MediaForm.Tag, PrinterModel.CW_C4000)));
        // C4000 left gaps are fixed at 0 or 2 mm; glossy paper has no Speed step; the C8000 has no quality command.
        var c4000 = EscLabel.ValidateJobSettings(new JobSettings { LeftGapMm = 1, Coating = MediaCoatingType.GlossyPaper, Quality = PrintQuality.Speed });
        Assert.Equal(2, c4000.Count);
        Assert.StartsWith("Left gap is fixed at 0 mm or 2 mm", c4000[0]);
        Assert.EndsWith("the printer default for this coating is Quality.", c4000[1]);
        var c8000 = EscLabel.ValidateJobSettings(new JobSettings { Quality = PrintQuality.Speed, Cut = CutMode.Rewind, RightGapMm = 2 }, null, PrinterModel.CW_C8000);
        Assert.Equal(2, c8000.Count);
        Assert.StartsWith("Print quality (^S(CPC,Q) is not supported on the CW-C8000 series", c8000[0]);
        Assert.Equal("Cut mode Rewind is not supported on the CW-C8000 series.", c8000[1]);
    }

    [Fact]
    public async Task QuerySettings_ReadsTheEchoesAndDescribeResponseNamesThem()
    {
        var (port, received) = FakePrinter(new() { ["CLM,F"] = "DL", ["CLM,D"] = "W", ["CLM,P"] = "IR", ["CLM,S"] = "FP", ["CLM,T"] = "PG2", ["CPC,Q"] = "X" });

        var answers = new PrinterSettingsClient("127.0.0.1", port, timeoutMs: 2000).QuerySettings();

        Assert.Equal(EscLabel.Query.StandardSet, await received);
        Assert.Equal(["Die-cut label", "Gap detection", "Internal roll", "Fanfold paper", "HighGlossyPaper 2", "X (undocumented quality character — record it and add to the tables)"],
            answers.Select(a => EscLabel.DescribeResponse(a.Key, a.Value)));
        Assert.Equal("DL", answers["clm,f"]);
    }

    [Fact]
    public async Task ApplyStoredSettings_SendsTheBlockThenReturnsTheRequeriedSettings()
    {
        var (port, received) = FakePrinter(new() { ["CLM,F"] = "CL", ["CLM,D"] = "N" });
        var stored = new StoredSettings { Form = MediaForm.ContinuousLabel, Detection = MediaDetection.NoMark, PrintStartVerticalMm = -1.5, Persist = true };

        var answers = new PrinterSettingsClient("127.0.0.1", port, timeoutMs: 300).ApplyStoredSettings(stored);

        var lines = await received;
        Assert.Equal("^XA^S(CLM,F,CL^S(CLM,D,N^S(CLE,T,-35^JUS^XZ", lines[0]);
        Assert.Equal(EscLabel.Query.StandardSet, lines.Skip(1));
        // Queries the printer does not answer time out and leave nothing in the map.
        Assert.Equal(new Dictionary<string, string> { ["CLM,F"] = "CL", ["CLM,D"] = "N" }, answers);
    }

    [Fact]
    public async Task RawPrinterClient_SendsExactUtf8BytesAndFailsWhereNothingListens()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var copy = new MemoryStream();
            await client.GetStream().CopyToAsync(copy);
            return copy.ToArray();
        });

        RawPrinterClient.Send("127.0.0.1", port, "^XA^FDÄ € 日本^FS^XZ", 2000);

        Assert.Equal(Encoding.UTF8.GetBytes("^XA^FDÄ € 日本^FS^XZ"), await received);
        listener.Stop();

        // A closed port refuses at once: the connect task faults before the wait runs out, so the
        // refusal comes back wrapped rather than as the timeout message.
        var refused = Assert.Throws<AggregateException>(() => RawPrinterClient.Send("127.0.0.1", port, "^XA^XZ", 2000));
        Assert.Equal(SocketError.ConnectionRefused, Assert.IsType<SocketException>(refused.InnerException).SocketErrorCode);

        // A listener that never accepts and whose queue is full lets a connect hang until the wait
        // runs out, which gives the timeout message in whole seconds.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start(0);
        port = ((IPEndPoint)silent.LocalEndpoint).Port;
        var queued = Enumerable.Range(0, 3).Select(_ => new TcpClient()).ToList();
        queued.ForEach(c => c.ConnectAsync("127.0.0.1", port).Wait(300));
        var timeout = Assert.Throws<TimeoutException>(() => RawPrinterClient.Send("127.0.0.1", port, "^XA^XZ", 1500));
        Assert.Equal($"Could not reach 127.0.0.1:{port} within 1s. Check the address and that the printer/Agent is listening.", timeout.Message);
        queued.ForEach(c => c.Dispose());
        silent.Stop();
    }
}
