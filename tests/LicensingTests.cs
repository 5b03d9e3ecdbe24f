/*
 * The licence: keys that Apply refuses and why, the key and host kept for the next start, a
 * printer serial read over SNMP from a responder on 127.0.0.1, and the edition rules behind the
 * feature switches.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Bratedex.LabelStudio.Licensing;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

[Collection("AppData")]
public class LicensingTests : IDisposable
{
    /// <summary>The licence file as found, put back by Dispose (null: there was none).</summary>
    readonly byte[]? _found = File.Exists(StudioLicense.FilePath) ? File.ReadAllBytes(StudioLicense.FilePath) : null;

    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so each test's changes
    /// are undone. A licence file a test created is deleted when none existed before; otherwise the
    /// original bytes are written back.
    /// </summary>
    public void Dispose()
    {
        if (_found is null && File.Exists(StudioLicense.FilePath)) File.Delete(StudioLicense.FilePath);
        else if (_found is not null) File.WriteAllBytes(StudioLicense.FilePath, _found);
    }

    /// <summary>
    /// The object identifier the responder expects to find in the request and echoes back in its
    /// reply.
    /// </summary>
    static readonly byte[] SerialOid = { 0x2B, 6, 1, 2, 1, 43, 5, 1, 1, 17, 1 };

    /// <summary>
    /// Builds one BER element from a tag, one length byte and the joined parts. Passing Tlv results
    /// as parts nests elements.
    /// </summary>
    static byte[] Tlv(byte tag, params byte[][] parts)
    {
        var content = parts.SelectMany(p => p).ToArray();
        return [tag, (byte)content.Length, .. content];
    }

    [Fact]
    public void Apply_RefusesEmptyForeignAndUnverifiedKeys_SayingWhy()
    {
        // The forged key has the right shape, a Base64 payload, a dot and a Base64 signature, but
        // the signature is blank bytes. It gets past the format check and stops at verification.
        var payload = """{"customer":"Acme","printerSerial":"ANY","expires":"2099-01-01T00:00:00","edition":"Standard"}""";
        var forged = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "." + Convert.ToBase64String(new byte[64]);
        var license = StudioLicense.Current;

        // Each refusal names its reason and gives none of the states that allow working.
        // Assert.Same shows that Apply stores the status it returns as license.Status.
        foreach (var (key, why) in new[] { ("  ", "No licence key"), ("hello there", "not a licence key"), (forged, "signature does not verify") })
        {
            var status = license.Apply(key, "printer.local", "SN1");
            Assert.Contains(why, status.Message);
            Assert.DoesNotContain(status.State, new[] { LicenseState.Licensed, LicenseState.Trial, LicenseState.NotEnforced });
            Assert.Same(status, license.Status);
        }
    }

    [Fact]
    public void Apply_KeepsKeyAndHostForTheNextStart()
    {
        // The host is stored without its surrounding spaces, and no serial is given.
        StudioLicense.Current.Apply("not.a-licence", " printer.local ", null);

        // Load builds a new instance from the saved file, so matching values show that both the
        // host and the key's verdict persisted.
        var next = StudioLicense.Load();

        Assert.Equal("printer.local", next.PrinterHost);
        Assert.Equal(StudioLicense.Current.Status, next.Status);
        Assert.Equal(LicenseState.Invalid, next.Status.State);
    }

    [Fact]
    public async Task ReadAsync_GetsTheSerialFromAnSnmpResponder()
    {
        using var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int port = ((IPEndPoint)responder.Client.LocalEndPoint!).Port;
        var answer = Task.Run(async () =>
        {
            var request = await responder.ReceiveAsync();
            byte[] b = request.Buffer;
            // 30 L | version | community "public" | A0 L | 02 len request-id ...
            Assert.Equal("public", Encoding.ASCII.GetString(b, 7, 6));
            // Byte 13 is the PDU tag, A0 for a GetRequest, after the sequence header, the version
            // and the six-letter community.
            Assert.Equal(0xA0, b[13]);
            Assert.Contains(Convert.ToHexString(SerialOid), Convert.ToHexString(b));
            // The request ID's length sits at byte 16. The ID is copied into the reply so the
            // reader can match the answer to its request.
            byte[] id = b[17..(17 + b[16])];
            byte[] zero = { 2, 1, 0 };
            // The reply is a GetResponse (A2) with the same ID, error status and index both 0, and
            // a single binding of the OID to an octet string. The trailing space shows that the
            // reader trims the serial.
            var reply = Tlv(0x30, zero, Tlv(4, Encoding.ASCII.GetBytes("public")), Tlv(0xA2, Tlv(2, id), zero, zero,
                Tlv(0x30, Tlv(0x30, Tlv(6, SerialOid), Tlv(4, Encoding.ASCII.GetBytes("X5QT004512 "))))));
            await responder.SendAsync(reply, request.RemoteEndPoint);
        });
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

        // The port argument points the reader at the test responder instead of the standard SNMP
        // port.
        var serial = await new PrinterSerialReader().ReadAsync("127.0.0.1", cts.Token, port);

        // Awaiting the responder brings any failed assertion inside it into this test.
        await answer;
        Assert.Equal("X5QT004512", serial);
    }

    [Fact]
    public async Task ReadAsync_GivesNullForSilenceOrAnUnreadableReply()
    {
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var garbled = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            var request = await garbled.ReceiveAsync();
            // The reply claims a length of 127 bytes but carries only two more.
            await garbled.SendAsync(new byte[] { 0x30, 0x7F, 2, 1 }, request.RemoteEndPoint);
        });
        var reader = new PrinterSerialReader();
        var started = DateTime.UtcNow;

        using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300)))
            Assert.Null(await reader.ReadAsync("127.0.0.1", cts.Token, ((IPEndPoint)silent.Client.LocalEndPoint!).Port));
        // A null within two seconds shows that the 300 ms cancellation ends the wait, not some
        // longer timeout.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(2));
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            Assert.Null(await reader.ReadAsync("127.0.0.1", cts.Token, ((IPEndPoint)garbled.Client.LocalEndPoint!).Port));
    }

    [Fact]
    public void Editions_DecideRestrictionNamesAndFeatureSwitches()
    {
        // Blank, Standard and SITE, with any spacing or case, and unknown names are all
        // unrestricted; ColorWorks is restricted.
        foreach (var open in new[] { " ", " standard ", "SITE", "Acme Internal" })
            Assert.False(Editions.IsRestricted(open));
        Assert.True(Editions.IsRestricted("ColorWorks"));
        // A missing edition shows as Standard. Known names are trimmed and given their usual
        // casing, and other names are only trimmed.
        Assert.Equal("Standard", Editions.DisplayName(null));
        Assert.Equal("ColorWorks", Editions.DisplayName(" colorworks "));
        Assert.Equal("Gold", Editions.DisplayName(" Gold "));

        // These statuses differ only in their state, so FullFeatures can depend on nothing else.
        LicenseStatus With(LicenseState s) => new(s, "", null, null, "", "", null);
        foreach (var full in new[] { LicenseState.Licensed, LicenseState.Trial, LicenseState.NotEnforced })
            Assert.True(With(full).FullFeatures);
        Assert.False(With(LicenseState.Invalid).FullFeatures);
    }
}
