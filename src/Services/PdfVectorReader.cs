/*
 * Recovers a page size and vector outlines from a PDF by reading the file as Latin-1 text, so that
 * character positions equal byte offsets. Read collects every stream body, inflating it through
 * DecodeStream or keeping it when it looks like plain text, and then takes the first /MediaBox
 * found in the raw file or in the decoded streams. Without one, it parses the streams again
 * against each candidate page height and keeps the best fit. ParseContent splits each content
 * stream into tokens, tracks the transformation matrix through q, Q and cm, flattens curves and
 * collects subpaths with Y pointing down. Read then scales every point from points to millimetres.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace Bratedex.LabelStudio.Services;

/// <summary>
/// Llegeix un pdf i en treu la mida de full i les geometries vectorials (rutes m/l/c/v/y/re).
/// Sense <c>MediaBox</c> la mida s'infereix a partir del full esperat. Les coordenades s'emeten
/// en mil·límetres amb l'eix Y cap avall; les corbes de Bézier es divideixen en segments rectes.
/// </summary>
public static class PdfVectorReader
{
    /// <summary>
    /// One point is 1/72 inch, so 72 pt becomes 25.4 mm and a 595 pt page width becomes about 209.9
    /// mm.
    /// </summary>
    const double PtToMm = 25.4 / 72.0;

    /// <summary>
    /// One subpath, started by m or re. Its Points are transformed and Y-flipped but stay in points
    /// until the end of Read. The counters record how many l and re edges and how many curve
    /// operators built it, while each curve adds 16 points.
    /// </summary>
    public sealed class SubPath
    {
        public List<Point> Points { get; } = [];
        public bool Closed { get; set; }
        public int CurveSegments { get; set; }
        public int LineSegments { get; set; }
    }

    public sealed record PageGeometry(double PageWMm, double PageHMm, List<SubPath> Paths);

    /// <summary>
    /// Llegeix un pdf i en retorna la geometria de la pàgina, o <c>null</c> si no es pot mesurar;
    /// el motiu es retorna com a diagnòstic <c>out</c>.
    /// </summary>
    public static PageGeometry? Read(string file, double? pageWPt, double? pageHPt, out string? diagnostic)
    {
        diagnostic = null;
        try
        {
            var raw = File.ReadAllBytes(file);
            // Latin-1 maps every byte to exactly one char, so match indexes in this string are
            // valid byte offsets into raw for DecodeStream.
            var latin = Encoding.Latin1.GetString(raw);

            var streams = new List<string>();
            // Each stream body starts right after the keyword and its line break and runs to the
            // next endstream. Bodies with no endstream are skipped, and bodies that decode to
            // nothing are dropped.
            foreach (Match match in Regex.Matches(latin, "(?<!end)stream\\r?\\n"))
            {
                var start = match.Index + match.Length;
                var end = latin.IndexOf("endstream", start, StringComparison.Ordinal);
                if (end < 0) continue;
                var decoded = DecodeStream(raw, start, end - start);
                if (decoded.Length > 0) streams.Add(decoded);
            }

            double wPt = 0, hPt = 0, leftPt = 0, bottomPt = 0;
            var media = Regex.Match(latin, """
                /MediaBox\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]
                """);
            // A /MediaBox that is not in the plain file text may sit inside a compressed stream,
            // so the decoded streams are searched in order and the first match wins.
            if (!media.Success)
                foreach (var stream in streams)
                {
                    media = Regex.Match(stream, """
                        /MediaBox\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]
                        """);
                    if (media.Success) break;
                }
            if (media.Success)
            {
                var x0 = double.Parse(media.Groups[1].Value, CultureInfo.InvariantCulture);
                var y0 = double.Parse(media.Groups[2].Value, CultureInfo.InvariantCulture);
                var x1 = double.Parse(media.Groups[3].Value, CultureInfo.InvariantCulture);
                var y1 = double.Parse(media.Groups[4].Value, CultureInfo.InvariantCulture);
                // Width and height are absolute spans, so a box given with its corners swapped
                // still yields a positive size.
                wPt = Math.Abs(x1 - x0);
                hPt = Math.Abs(y1 - y0);
                // The page's lower-left corner, which need not be the origin.
                leftPt = Math.Min(x0, x1);
                bottomPt = Math.Min(y0, y1);
            }
            else if (pageWPt is > 0 && pageHPt is > 0)
            {
                // Without a MediaBox, infer the page size from the geometry itself: try the
                // expected size and the same size at 75 %, and keep the candidate whose page
                // best encloses the drawn paths.
                (double W, double H) fallback = (pageWPt.Value, pageHPt.Value);
                var best = double.MaxValue;
                foreach ((double cw, double ch) in new[]
                {
                    (pageWPt.Value, pageHPt.Value),
                    (pageWPt.Value * 0.75, pageHPt.Value * 0.75),
                })
                {
                    var paths = new List<SubPath>();
                    foreach (var stream in streams)
                        if (Regex.IsMatch(stream, @"(^|\s)(m|l|c|re)(\s|$)")) ParseContent(stream, paths, ch);
                    if (paths.Count == 0) continue;
                    var minX = paths.Min(p => p.Points.Min(q => q.X));
                    var minY = paths.Min(p => p.Points.Min(q => q.Y));
                    var maxX = paths.Max(p => p.Points.Max(q => q.X));
                    var maxY = paths.Max(p => p.Points.Max(q => q.Y));
                    // The cost adds up the four gaps between the drawing and the page edges, and a
                    // candidate counts only if the drawing overflows it by at most 1 pt. For a
                    // 100×150 candidate and paths spanning x 10–90 and y 5–140, the cost is 10 + 5
                    // + 10 + 10 = 35. Ties keep the earlier full-size candidate, and if neither
                    // fits, the expected size is kept.
                    var cost = minX + minY + Math.Max(0, cw - maxX) + Math.Max(0, ch - maxY);
                    if (maxX <= cw + 1 && maxY <= ch + 1 && cost < best) { best = cost; fallback = (cw, ch); }
                }
                (wPt, hPt) = fallback;
            }
            // Reached when the box has zero span, or when there is no box and no positive expected
            // size was given.
            if (wPt <= 0 || hPt <= 0)
            {
                diagnostic = "the page size (/MediaBox) could not be found in the file";
                return null;
            }

            var outPaths = new List<SubPath>();
            foreach (var stream in streams)
                if (Regex.IsMatch(stream, @"(^|\s)(m|l|c|re)(\s|$)")) ParseContent(stream, outPaths, bottomPt + hPt);
            // An empty result is still returned as geometry with no paths; the diagnostic only
            // explains why.
            if (outPaths.Count == 0)
                diagnostic = "no vector path operators were found — a scanned or flattened (image-only) PDF cannot be measured";

            // Punts en mil·límetres amb l'eix Y cap avall.
            foreach (var sub in outPaths)
                for (var i = 0; i < sub.Points.Count; i++)
                    sub.Points[i] = new Point((sub.Points[i].X - leftPt) * PtToMm, sub.Points[i].Y * PtToMm);

            return new PageGeometry(wPt * PtToMm, hPt * PtToMm, outPaths);
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing file or a MediaBox number that cannot be parsed,
            // becomes a null result with the exception message as the diagnostic.
            diagnostic = "the file could not be parsed (" + ex.Message + ")";
            return null;
        }
    }

    /// <summary>
    /// Tries to inflate the stream first; failing that, returns it raw if it looks like text, and
    /// otherwise returns the empty string.
    /// </summary>
    static string DecodeStream(byte[] bytes, int offset, int length)
    {
        try
        {
            // The first two bytes are skipped as the zlib header, because DeflateStream reads raw
            // deflate data only.
            using var ms = new MemoryStream(bytes, offset + 2, Math.Max(0, length - 2));
            using var deflate = new DeflateStream(ms, CompressionMode.Decompress);
            using var inflated = new MemoryStream();
            deflate.CopyTo(inflated, 1 << 20);
            // Output that is empty or reaches 32,000,000 bytes is not accepted as inflated data
            // and falls through to the text test.
            if (inflated.Length > 0 && inflated.Length < 32_000_000)
                return Encoding.Latin1.GetString(inflated.ToArray());
        }
        catch
        {
            /* no comprimit */
        }

        var text = 0;
        // At most the first 400 bytes are sampled, and more than 95 % of them must be printable
        // ASCII, tab, LF or CR. With 400 bytes, 381 passes and 380 fails. A zero-length stream
        // always returns the empty string.
        var sampleLength = Math.Min(length, 400);
        for (var i = 0; i < sampleLength; i++)
        {
            var b = bytes[offset + i];
            if (b is >= 32 and < 127 or 9 or 10 or 13) text++;
        }

        return sampleLength > 0 && text > sampleLength * 0.95 ? Encoding.Latin1.GetString(bytes, offset, length) : "";
    }

    /// <summary>
    /// Interprets one content stream and appends its finished subpaths to outPaths, with Y flipped
    /// against pageHPt.
    /// </summary>
    static void ParseContent(string text, List<SubPath> outPaths, double pageHPt)
    {
        // Splits on whitespace and also around brackets and braces, so "[1 2]" yields separate
        // tokens; the empty tokens this leaves are skipped below.
        var tokens = Regex.Split(text, @"(?<=[\[\]{}])|(?=[\[\]{}])|\s+");
        // Holds the operands seen since the last operator, trimmed to the last six, which is the
        // most any handled operator takes.
        var nums = new List<double>(8);
        var ctm = Matrix.Identity;
        var ctmStack = new Stack<Matrix>();
        var current = new List<SubPath>();
        SubPath? sp = null;
        var cur = new Point();
        var subStart = new Point();

        // Applies the current matrix, then flips Y so that it runs down from pageHPt, the page's top
        // edge.
        Point Tx(double x, double y)
        {
            var p = ctm.Transform(new Point(x, y));
            return new Point(p.X, pageHPt - p.Y);
        }

        // Paths gather in current until a painting operator. Commit keeps only those with at least
        // two points, so a lone m is dropped, and it resets sp so that l and curve operators are
        // ignored until the next m.
        void Commit()
        {
            foreach (var p in current) if (p.Points.Count >= 2) outPaths.Add(p);
            current.Clear();
            sp = null;
        }

        var tokenCount = 0;
        foreach (var tk in tokens)
        {
            // Stops after two million tokens, which bounds the work on very large streams.
            if (++tokenCount > 2_000_000) break;
            if (tk.Length == 0) continue;
            if (double.TryParse(tk, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            {
                nums.Add(v);
                if (nums.Count > 6) nums.RemoveAt(0);
                continue;
            }

            switch (tk)
            {
                case "q":
                    ctmStack.Push(ctm);
                    break;
                case "Q":
                    if (ctmStack.Count > 0) ctm = ctmStack.Pop();
                    break;
                case "cm" when nums.Count >= 6:
                {
                    var m = new Matrix(nums[^6], nums[^5], nums[^4], nums[^3], nums[^2], nums[^1]);
                    // The PDF cm operator prepends the new matrix (M × CTM), and WPF Matrix uses
                    // the same row-vector convention, so m goes first.
                    ctm = Matrix.Multiply(m, ctm);
                    break;
                }
                case "m" when nums.Count >= 2:
                    sp = new SubPath();
                    current.Add(sp);
                    // subStart keeps the first point of the subpath for h and for the closing
                    // paint operators.
                    cur = subStart = Tx(nums[^2], nums[^1]);
                    sp.Points.Add(cur);
                    break;
                case "l" when sp is not null && nums.Count >= 2:
                    cur = Tx(nums[^2], nums[^1]);
                    sp.Points.Add(cur);
                    sp.LineSegments++;
                    break;
                // For v the first control point is the current point; for y the second control
                // point is the end point.
                case "c" or "v" or "y" when sp is not null && nums.Count >= 4:
                {
                    Point c1, c2, end;
                    if (tk == "c" && nums.Count >= 6)
                    {
                        c1 = Tx(nums[^6], nums[^5]);
                        c2 = Tx(nums[^4], nums[^3]);
                        end = Tx(nums[^2], nums[^1]);
                    }
                    else if (tk == "v")
                    {
                        c1 = cur;
                        c2 = Tx(nums[^4], nums[^3]);
                        end = Tx(nums[^2], nums[^1]);
                    }
                    else /* tk == "y" */
                    {
                        c1 = Tx(nums[^4], nums[^3]);
                        end = c2 = Tx(nums[^2], nums[^1]);
                    }

                    // Bézier cúbica aproximada amb 16 segments rectes.
                    const int Divisions = 16;
                    // Sampling starts at j = 1 because the start point cur is already in the
                    // subpath, and j = 16 lands exactly on end.
                    for (var j = 1; j <= Divisions; j++)
                    {
                        var t = j / (double)Divisions;
                        var mt = 1 - t;
                        var p = new Point(
                            mt * mt * mt * cur.X + 3 * mt * mt * t * c1.X +
                            3 * mt * t * t * c2.X + t * t * t * end.X,
                            mt * mt * mt * cur.Y + 3 * mt * mt * t * c1.Y +
                            3 * mt * t * t * c2.Y + t * t * t * end.Y);
                        sp.Points.Add(p);
                    }

                    cur = end;
                    sp.CurveSegments++;
                    break;
                }
                case "h":
                    if (sp is not null)
                    {
                        sp.Points.Add(subStart);
                        sp.Closed = true;
                    }
                    break;
                case "re" when nums.Count >= 4:
                {
                    var x = nums[^4];
                    var y = nums[^3];
                    var w = nums[^2];
                    var h = nums[^1];
                    // A rectangle becomes its own closed subpath of five points that returns to
                    // its corner, separate from sp.
                    var r = new SubPath { Closed = true, LineSegments = 4 };
                    r.Points.Add(Tx(x, y));
                    r.Points.Add(Tx(x + w, y));
                    r.Points.Add(Tx(x + w, y + h));
                    r.Points.Add(Tx(x, y + h));
                    r.Points.Add(Tx(x, y));
                    current.Add(r);
                    break;
                }
                case "S" or "s" or "f" or "F" or "f*" or "B" or "B*" or "b" or "b*" or "n":
                {
                    // «s», «b» i «b*» tanquen la subruta abans de pintar.
                    var close = tk is "s" or "b" or "b*";
                    if (close && sp is not null && sp.Points.Count > 0)
                    {
                        sp.Points.Add(subStart);
                        sp.Closed = true;
                    }

                    Commit();
                    break;
                }
                case "BT" or "ET":
                    /* flux de text a part: els nombres que conté no són geometria */
                    nums.Clear();
                    break;
                default:
                    // Any other operator, including colour operators and name tokens, discards the
                    // pending operands so they cannot feed a later operator.
                    nums.Clear();
                    break;
            }

            switch (tk)
            {
                // Path and matrix operators clear their operands after use, so the next operator
                // starts from an empty list.
                case "cm" or "re" or "c" or "l" or "m" or "v" or "y":
                    nums.Clear();
                    break;
            }
        }

        // Paths still unpainted at the end of the stream are kept as well.
        Commit();
    }
}
