/*
 * Builds a one-page PDF in memory whose only content is the bitmap stretched over the whole page.
 * The bitmap is flattened onto white as 8-bit RGB, wrapped as zlib data and stored in an image
 * object, and a short content stream scales it to the page in points. Objects 1 to 6 are written
 * while their byte positions are recorded, and those positions then form the cross-reference table
 * and the startxref offset.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Bratedex.LabelStudio.Services;

/// <summary>
/// Escriu una imatge rasteritzada com un pdf d'una sola pàgina de la mida de full indicada: la
/// imatge ocupa tota la pàgina i es desa com a RGB de 8 bits comprimit amb /FlateDecode.
/// </summary>
public static class PdfWriter
{
    /// <summary>
    /// Pixel size and page size are independent, because the pixels are stretched to fill the page
    /// whatever their count.
    /// </summary>
    public static void Write(string path, BitmapSource bitmap, double pageWidthMm, double pageHeightMm)
    {
        // 72 punts per polzada; la imatge ocupa tota la pàgina.
        var wPt = pageWidthMm * 72.0 / 25.4;
        // For example, 100 mm gives 283.464567 pt once formatted.
        var hPt = pageHeightMm * 72.0 / 25.4;
        var wPx = bitmap.PixelWidth;
        var hPx = bitmap.PixelHeight;
        var deflated = ZlibCompress(ToFlattenedRgb24(bitmap));
        // Up to six decimals in the invariant culture, so the numbers use a point as decimal
        // separator, as PDF syntax requires.
        const string fmt = "0.######";
        var wPtS = wPt.ToString(fmt, CultureInfo.InvariantCulture);
        var hPtS = hPt.ToString(fmt, CultureInfo.InvariantCulture);
        var content = Encoding.ASCII.GetBytes(
            $"q\n{wPtS} 0 0 {hPtS} 0 0 cm\n/Im0 Do\nQ\n");

        // offsets[n-1] és la posició del «n 0 obj» per a l'xref. ``offsets`` s'assigna abans que
        // es cridi cap funció local que hi escrigui.
        long[] offsets;

        using var ms = new MemoryStream();

        void Ascii(string s)
        {
            var b = Encoding.ASCII.GetBytes(s);
            ms.Write(b, 0, b.Length);
        }

        void Begin(int objectNumber)
        {
            offsets[objectNumber - 1] = ms.Position;
            Ascii($"{objectNumber} 0 obj\n");
        }

        // Every object number from 1 to 6 needs its Begin call before the xref is written, or its
        // entry stays at offset 0.
        offsets = new long[6];
        Ascii("%PDF-1.4\n%");
        // The header comment line carries four bytes outside ASCII, so they are written directly
        // instead of through Ascii.
        ms.Write([0xE2, 0xE3, 0xCF, 0xD3], 0, 4);
        Ascii("\n");

        Begin(1);
        Ascii("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        Begin(2);
        Ascii("<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");
        Begin(3);
        Ascii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {wPtS} {hPtS}] " +
              "/Resources << /XObject << /Im0 5 0 R >> >> /Contents 4 0 R >>\nendobj\n");
        Begin(4);
        // Length is the exact byte count of content and excludes the line break written before
        // endstream.
        Ascii($"<< /Length {content.Length} >>\nstream\n");
        ms.Write(content, 0, content.Length);
        Ascii("\nendstream\nendobj\n");
        Begin(5);
        Ascii($"<< /Type /XObject /Subtype /Image /Width {wPx} /Height {hPx} " +
              $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode " +
              $"/Length {deflated.Length} >>\nstream\n");
        ms.Write(deflated, 0, deflated.Length);
        Ascii("\nendstream\nendobj\n");
        Begin(6);
        Ascii("<< /Producer (QuateTo) >>\nendobj\n");

        var xref = ms.Position;
        // The table covers objects 0 to 6. Object 0 is the free-list head, and each entry is a
        // ten-digit offset, a five-digit generation and an in-use flag.
        Ascii("xref\n0 7\n0000000000 65535 f \n");
        foreach (var off in offsets) Ascii(off.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
        // startxref holds the byte offset of the xref keyword captured above.
        Ascii($"trailer\n<< /Size 7 /Root 1 0 R /Info 6 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        File.WriteAllBytes(path, ms.ToArray());
    }

    /// <summary>
    /// Converteix el bitmap a Pbgra32 i l'aplana damunt d'un fons blanc en un flux RGB pla de tres
    /// bytes per píxel.
    /// </summary>
    static byte[] ToFlattenedRgb24(BitmapSource bitmap)
    {
        var source = bitmap.Format == PixelFormats.Pbgra32 ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Pbgra32, null, 0);
        var w = source.PixelWidth;
        var h = source.PixelHeight;
        // Pbgra32 has four bytes per pixel and the buffer uses no row padding, so the stride is
        // exactly w * 4.
        var stride = w * 4;
        var pbgra = new byte[stride * h];
        source.CopyPixels(pbgra, stride, 0);

        var rgb = new byte[w * h * 3];
        int s = 0, d = 0;
        while (s < pbgra.Length)
        {
            var a = pbgra[s + 3];
            var add = 255 - a; // blanc premultiplicat: cal afegir el blanc que l'alfa no cobreix
            // Pbgra stores B, G, R, A, so R is read at offset 2 and B at offset 0. A
            // half-transparent red pixel (B 0, G 0, R 128, A 128) gets 127 added to each channel
            // and becomes RGB 255, 127, 127. Math.Min keeps a sum above 255 from wrapping.
            rgb[d] = (byte)Math.Min(255, pbgra[s + 2] + add);
            rgb[d + 1] = (byte)Math.Min(255, pbgra[s + 1] + add);
            rgb[d + 2] = (byte)Math.Min(255, pbgra[s] + add);
            s += 4;
            d += 3;
        }

        return rgb;
    }

    /// <summary>
    /// Empaqueta un flux zlib (capçalera RFC 1950 + deflate + suma Adler-32) perquè el /FlateDecode
    /// de la imatge sigui correcte segons l'especificació.
    /// </summary>
    static byte[] ZlibCompress(byte[] data)
    {
        using var ms = new MemoryStream();
        // Capçalera zlib 0x78 0x9C: deflate amb finestra de 32 KB, sense diccionari.
        ms.WriteByte(0x78);
        ms.WriteByte(0x9C);
        // Disposing the DeflateStream flushes its final block before the checksum is appended, and
        // leaveOpen keeps ms usable afterwards.
        using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(data, 0, data.Length);

        // Adler-32 over the uncompressed bytes, using the modulus 65521, written big-endian after
        // the deflate data as the zlib format expects.
        uint a = 1, b = 0;
        foreach (var v in data)
        {
            a = (a + v) % 65521;
            b = (b + a) % 65521;
        }

        var adler = (b << 16) | a;
        ms.WriteByte((byte)(adler >> 24));
        ms.WriteByte((byte)(adler >> 16));
        ms.WriteByte((byte)(adler >> 8));
        ms.WriteByte((byte)adler);
        return ms.ToArray();
    }
}
