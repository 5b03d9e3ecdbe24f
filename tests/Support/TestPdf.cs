/*
 * Writes small one-page PDFs for the vector reader and die importer tests: a catalogue, a page with
 * an optional /MediaBox and one content stream per drawing, each deflated (zlib) or left plain.
 */
using System.IO.Compression;
using System.Text;

namespace Bratedex.LabelStudio.Tests;

static class TestPdf
{
    /// <summary>
    /// Writes the PDF to a new temporary file and returns its path; mediaBox is the page entry as
    /// written ("/MediaBox[0 0 200 100]") or "" for none.
    /// </summary>
    public static string Write(string mediaBox, bool deflate, params string[] contents)
    {
        var path = Path.Combine(Path.GetTempPath(), $"quateto-{Guid.NewGuid():N}.pdf");
        using var fs = File.Create(path);
        void Text(string s) => fs.Write(Encoding.Latin1.GetBytes(s));
        var refs = string.Join(" ", contents.Select((_, i) => $"{4 + i} 0 R"));
        Text("%PDF-1.4\n1 0 obj <</Type/Catalog/Pages 2 0 R>> endobj\n2 0 obj <</Type/Pages/Kids[3 0 R]/Count 1>> endobj\n");
        Text($"3 0 obj <</Type/Page/Parent 2 0 R{mediaBox}/Contents[{refs}]>> endobj\n");
        for (var i = 0; i < contents.Length; i++)
        {
            var body = Encoding.Latin1.GetBytes(contents[i]);
            if (deflate)
            {
                using var packed = new MemoryStream();
                using (var z = new ZLibStream(packed, CompressionLevel.Optimal)) z.Write(body);
                body = packed.ToArray();
            }
            Text($"{4 + i} 0 obj <</Length {body.Length}{(deflate ? "/Filter/FlateDecode" : "")}>>stream\n");
            fs.Write(body);
            Text("\nendstream\nendobj\n");
        }
        Text("%%EOF\n");
        return path;
    }

    /// <summary>
    /// A stroked, closed rectangle with corners of radius r drawn as four Bézier arcs, in the
    /// caller's units.
    /// </summary>
    public static string RoundedRect(double x, double y, double w, double h, double r)
    {
        double k = 0.5523 * r, R = x + w, T = y + h;
        return FormattableString.Invariant($"""
            {x + r} {y} m {R - r} {y} l {R - r + k} {y} {R} {y + r - k} {R} {y + r} c
            {R} {T - r} l {R} {T - r + k} {R - r + k} {T} {R - r} {T} c
            {x + r} {T} l {x + r - k} {T} {x} {T - r + k} {x} {T - r} c
            {x} {y + r} l {x} {y + r - k} {x + r - k} {y} {x + r} {y} c h S

            """);
    }
}
