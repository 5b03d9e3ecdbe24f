/*
 * Reads a network printer's serial number over SNMP: one SNMP v1 GetRequest for the Printer-MIB
 * prtGeneralSerialNumber (1.3.6.1.2.1.43.5.1.1.17.1), community "public", sent over UDP, and the
 * OCTET STRING in the GetResponse that carries the same request id. Request and reply are encoded
 * and decoded here by hand in BER. No answer, a cancelled token, or a reply that cannot be read
 * gives null.
 */
using System.Net.Sockets;
using System.Text;

namespace Bratedex.LabelStudio.Licensing;

/// <summary>Reads a printer's own serial number over SNMP v1.</summary>
public sealed class PrinterSerialReader
{
    /// <summary>1.3.6.1.2.1.43.5.1.1.17.1 in BER: 1.3 as one byte (40 * 1 + 3), each later arc below 128.</summary>
    static readonly byte[] SerialOid = { 0x2B, 6, 1, 2, 1, 43, 5, 1, 1, 17, 1 };

    /// <summary>The serial, trimmed, or null when the printer does not answer before the token is cancelled.</summary>
    public async Task<string?> ReadAsync(string host, CancellationToken ct, int port = 161)
    {
        try
        {
            using UdpClient udp = new();
            udp.Connect(host, port);
            int requestId = Random.Shared.Next(1, int.MaxValue);
            await udp.SendAsync(BuildGetRequest(requestId), ct);
            var reply = await udp.ReceiveAsync(ct);
            return ParseSerial(reply.Buffer, requestId);
        }
        catch
        {
            // Unknown host, refused port, cancellation or a malformed reply.
            return null;
        }
    }

    static byte[] BuildGetRequest(int requestId)
    {
        byte[] id = { (byte)(requestId >> 24), (byte)(requestId >> 16), (byte)(requestId >> 8), (byte)requestId };
        byte[] varBind = Tlv(0x30, Tlv(0x06, SerialOid), Tlv(0x05));
        byte[] pdu = Tlv(0xA0, Tlv(0x02, id), Tlv(0x02, 0), Tlv(0x02, 0), Tlv(0x30, varBind));
        return Tlv(0x30, Tlv(0x02, 0), Tlv(0x04, Encoding.ASCII.GetBytes("public")), pdu);
    }

    /// <summary>Tag, short-form length (every part here is under 128 bytes), then the content.</summary>
    static byte[] Tlv(byte tag, params byte[][] parts)
    {
        var content = parts.SelectMany(p => p).ToArray();
        return [tag, (byte)content.Length, .. content];
    }

    static byte[] Tlv(byte tag, byte value) => Tlv(tag, new[] { value });

    /// <summary>
    /// Walks message → GetResponse PDU → first variable binding. A reply for another request, an
    /// SNMP error, or a value that is not an OCTET STRING gives null; a truncated reply throws.
    /// </summary>
    static string? ParseSerial(byte[] b, int requestId)
    {
        int pos = 0;
        var message = Next(b, ref pos);
        if (message.Tag != 0x30) return null;
        pos = message.Start;
        Next(b, ref pos);                                        // version
        Next(b, ref pos);                                        // community
        var pdu = Next(b, ref pos);
        if (pdu.Tag != 0xA2) return null;
        pos = pdu.Start;
        if (Integer(b, Next(b, ref pos)) != requestId) return null;
        if (Integer(b, Next(b, ref pos)) != 0) return null;     // error-status
        Next(b, ref pos);                                        // error-index
        pos = Next(b, ref pos).Start;                            // variable-bindings list
        pos = Next(b, ref pos).Start;                            // first binding
        Next(b, ref pos);                                        // name (the OID)
        var value = Next(b, ref pos);
        return value.Tag == 0x04
            ? Encoding.ASCII.GetString(b, value.Start, value.Length).Trim('\0', ' ')
            : null;
    }

    /// <summary>Reads one tag and length at pos, in short or long form, and moves pos past the content.</summary>
    static (byte Tag, int Start, int Length) Next(byte[] b, ref int pos)
    {
        byte tag = b[pos++];
        int length = b[pos++];
        if (length > 0x80)
        {
            int count = length & 0x7F;
            length = 0;
            while (count-- > 0) length = length << 8 | b[pos++];
        }
        int start = pos;
        pos += length;
        if (pos > b.Length) throw new FormatException("Truncated SNMP reply.");
        return (tag, start, length);
    }

    static long Integer(byte[] b, (byte Tag, int Start, int Length) tlv)
    {
        if (tlv.Tag != 0x02 || tlv.Length == 0) throw new FormatException("Expected an INTEGER.");
        long value = (sbyte)b[tlv.Start];
        for (int i = 1; i < tlv.Length; i++) value = value << 8 | b[tlv.Start + i];
        return value;
    }
}
