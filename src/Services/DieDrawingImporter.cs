/*
 * Turns the sub-paths of one vector page into a die description, then into a media definition.
 * Analyse stitches open sub-paths into closed loops by matching endpoints and drops tiny loops and
 * the page frame. It then picks the outermost loop and counts its repeated copies. The loops
 * inside one copy become fold panels, repeated cuts, a stroke inset, an inner profile or small
 * cutouts, and leftover open chains become open cuts. Corner radii are fitted per corner and
 * reduced to a median. Propose takes Analyse's report, scales it to an anchor width, snaps values
 * to a 0.05 mm grid, and writes path strings wherever a loop strays from a rounded rectangle.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using Bratedex.LabelStudio.Models;

namespace Bratedex.LabelStudio.Services;

/// <summary>
/// Reads the die's *drawing* -- the closed die outline and its inner die-cut profile --
/// off the vector layout page (PdfVectorReader), nests them (outer = largest loop,
/// inner = profile), and sizes the die, including non-rectangular profiles.
/// </summary>
public static class DieDrawingImporter
{
    /// <summary>
    /// A closed outline with its bounding box. The curve and line counts come from the source
    /// sub-paths and are summed when chains are stitched, so a loop with CurveSegments of zero was
    /// drawn only with straight lines.
    /// </summary>
    public sealed record Loop(List<Point> Points, Rect Box, int CurveSegments, int LineSegments);

    /// <summary>
    /// One page's analysis. Geometry stays in page units until Propose scales it to mm.
    /// </summary>
    public sealed class DieReport
    {
        public double PageWMm, PageHMm;
        public List<Loop> Loops = new();
        /// <summary>
        /// Left null only until Analyse assigns it; every returned report has it set.
        /// </summary>
        public Loop Outer = null!;
        public int UpsAcross = 1, UpsDown = 1;
        /// <summary>
        /// Stay zero unless there is more than one column or row of copies.
        /// </summary>
        public double PitchXMm, PitchYMm;
        /// <summary>
        /// In the two-panel fold case this is the union of both panels, so it spans the fold.
        /// </summary>
        public Rect InnerBox;
        public Loop? InnerLoop;
        public bool HasInner;
        public double? StrokeOutlineMm;
        public List<Loop> Cutouts = new();
        public List<List<Point>> OpenCuts = new();
        /// <summary>
        /// An absolute page Y, not relative to the outer; Propose subtracts the outer's top when it
        /// writes the perforation.
        /// </summary>
        public double? FoldYMm;
        public bool OuterIsOpen;          // label has open ends at top + bottom
        public bool FoldOnCentre;
        public List<double> FoldSpans = new(); // [x0,x1,x2,x3,...] each pair = one visible span on the page in page units
        public List<Loop> MultiCuts = new();
        public int MultiCutsAcross = 1, MultiCutsDown = 1;
        public double OuterRadiusMm, InnerRadiusMm;
    }

    /// <summary>
    /// Also used as the size tolerance when grouping congruent interior loops, and by MakeCut to
    /// decide whether a cut is square enough to get a full half-width radius.
    /// </summary>
    internal const double DeviationTolMm = 0.4;
    // deviation is the geometric distance from the true rounded-rect profile;
    // flattened bezier arcs stay within it.

    public static DieReport? Analyse(PdfVectorReader.PageGeometry geo)
    {
        List<List<Point>> openCuts;
        // Closed sub-paths pass through as loops; open ones are joined where they can be, and the
        // rest come back in openCuts.
        var loops = Stitch(geo.Paths, out openCuts);
        // Loops under 1.2 units on either side are dropped before the page-frame checks, so specks
        // never compete for the outer.
        loops.RemoveAll(l => l.Box.Width < 1.2 || l.Box.Height < 1.2);
        // drop the page frame
        loops.RemoveAll(l => l.Box.Width >= 0.98 * geo.PageWMm && l.Box.Height >= 0.98 * geo.PageHMm);
        // drop straight-edged rectangles that nearly fill the page
        loops.RemoveAll(l => l.CurveSegments == 0 && l.Box.Width > 0.88 * geo.PageWMm && l.Box.Height > 0.88 * geo.PageHMm);
        // no closed loop at all: take the bounding rectangle of the open cut chains
        if (loops.Count == 0 && openCuts.Count > 0)
        {
            // With no loop left, the extent of every open chain becomes a synthetic four-line
            // rectangle. The chains also stay in openCuts, so they still come out as open cuts
            // later.
            var xMin = openCuts.Min(c => c.Min(p => p.X));
            var yMin = openCuts.Min(c => c.Min(p => p.Y));
            var xMax = openCuts.Max(c => c.Max(p => p.X));
            var yMax = openCuts.Max(c => c.Max(p => p.Y));
            var big = new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
            if (big.Width >= 2 && big.Height >= 2)
            {
                var pts = new List<Point> { new(big.X, big.Y), new(big.Right, big.Y), new(big.Right, big.Bottom), new(big.X, big.Bottom) };
                loops.Add(new(pts, big, 0, 4));
            }
        }
        if (loops.Count == 0) return null;
        // Largest area first, so later scans meet the big loops before the small ones.
        loops.Sort((a, b) => (b.Box.Width * b.Box.Height).CompareTo(a.Box.Width * a.Box.Height));

        var report = new DieReport { PageWMm = geo.PageWMm, PageHMm = geo.PageHMm, Loops = loops };

        // outer = a loop that no other loop contains; several congruent ones = ups
        var outers = loops
            .Where(l => !loops.Any(o => o != l && Contains(o.Box, l.Box)))
            .ToList();
        if (outers.Count == 0) return null;

        // The biggest top-level loop sets the size; every other top-level loop within 0.6 in width
        // and height counts as a copy. Sorting by X then Y makes Outer the leftmost, then topmost,
        // copy.
        var byArea = outers.OrderByDescending(l => l.Box.Width * l.Box.Height).ToList();
        var biggest = byArea[0];
        var sameSize = outers.Where(o => Congruent(o.Box, biggest.Box, tol: 0.6))
            .OrderBy(o => o.Box.X).ThenBy(o => o.Box.Y).ToList();
        report.Outer = sameSize[0];
        // Columns and rows are counted as distinct box origins rounded to 0.1. For example, copies
        // at X 10, 60 and 110 in a single row give UpsAcross 3 and UpsDown 1.
        report.UpsAcross = sameSize.Select(c => Math.Round(c.Box.X, 1)).Distinct().Count();
        report.UpsDown = sameSize.Select(c => Math.Round(c.Box.Y, 1)).Distinct().Count();
        if (report.UpsAcross > 1)
        {
            var xs = sameSize.Select(c => Math.Round(c.Box.X, 1)).Distinct().OrderBy(x => x).ToList();
            // The pitch comes from the first two distinct positions only; in the example above it
            // is 60 - 10 = 50.
            report.PitchXMm = xs[1] - xs[0];
        }
        if (report.UpsDown > 1)
        {
            var ys = sameSize.Select(c => Math.Round(c.Box.Y, 1)).Distinct().OrderBy(y => y).ToList();
            report.PitchYMm = ys[1] - ys[0];
        }
        // Measured on the loop as found, before any stroke inset below shrinks its box.
        report.OuterRadiusMm = EstimateCornerRadius(report.Outer);

        // panels / inner components of ONE up
        var outerArea = report.Outer.Box.Width * report.Outer.Box.Height;
        // Only loops inside the chosen copy's box, so the interiors of the other copies are
        // ignored.
        var inUp = loops.Where(l => l != report.Outer && Contains(report.Outer.Box, l.Box)).ToList();
        var panels = inUp
            .Where(l => l.Box.Width * l.Box.Height >= 0.15 * outerArea)
            .OrderBy(l => l.Box.Y).ToList();
        // Groups interior loops of any size by matching width and height; the group becomes
        // multi-cuts only if it passes the test below.
        var sheet = LargestCongruentGroup(inUp, DeviationTolMm);
        // The group needs at least three loops, each at least 2% of the outer's area and together
        // at least 25%. For example, four cards each 10% of the outer give 0.4 and qualify.
        if (sheet.Count >= 3
            && sheet[0].Box.Width * sheet[0].Box.Height / outerArea is var each && each >= 0.02
            && each * sheet.Count >= 0.25)
        {
            // Several congruent interior cards are multi-up instances, not
            // one die's panels.
            report.MultiCuts = sheet
                .OrderBy(l => Math.Round(l.Box.Y, 1)).ThenBy(l => Math.Round(l.Box.X, 1)).ToList();
            report.MultiCutsAcross = report.MultiCuts.Select(l => Math.Round(l.Box.X, 1)).Distinct().Count();
            report.MultiCutsDown = report.MultiCuts.Select(l => Math.Round(l.Box.Y, 1)).Distinct().Count();
            // Panels that are really multi-cut cards are dropped so they cannot also be read as an
            // inner profile.
            panels = panels.Where(p => !sheet.Contains(p)).ToList();
        }
        // Two same-size, left-aligned panels are the two halves of a folded label. Because panels
        // are sorted by Y, panels[0] is the upper one.
        if (report.MultiCuts.Count == 0 && panels.Count >= 2
            && Congruent(panels[0].Box, panels[1].Box, 0.6)
            && Math.Abs(panels[0].Box.X - panels[1].Box.X) < 0.6)
        {
            report.HasInner = true;
            report.InnerBox = Rect.Union(panels[0].Box, panels[1].Box);
            // The fold sits midway between the upper panel's bottom and the lower panel's top,
            // which also stops the line-bucket search below from running.
            report.FoldYMm = (panels[0].Box.Bottom + panels[1].Box.Top) / 2.0;
            report.InnerRadiusMm = EstimateCornerRadius(panels[0]);
        }
        else if (report.MultiCuts.Count == 0 && panels.Count >= 3 && CongruentSet(panels, DeviationTolMm))
        {
            // three or more congruent panels are repeated cuts, not an inner profile
            report.MultiCuts = panels;
            report.HasInner = false;
        }
        else if (panels.Count >= 1)
        {
            // a single panel inset evenly by a hairline is the stroke of the outline:
            // the live area is the inset outer
            var p = panels[0].Box;
            var oBox = report.Outer.Box;
            double left = p.X - oBox.X, top = p.Y - oBox.Y;
            double right = oBox.Right - p.Right, bottom = oBox.Bottom - p.Bottom;
            double mn = Math.Min(Math.Min(left, right), Math.Min(top, bottom));
            double mx = Math.Max(Math.Max(left, right), Math.Max(top, bottom));
            if (mn >= 0 && mx <= 1.5 && mx - mn <= 0.3)
            {
                double stroke = (left + right + top + bottom) / 4.0;
                report.StrokeOutlineMm = stroke;
                // Only the box is replaced; the points keep the original outline for later
                // deviation checks.
                report.Outer = report.Outer with
                {
                    Box = new Rect(oBox.X + stroke / 2, oBox.Y + stroke / 2,
                        Math.Max(0.1, oBox.Width - stroke), Math.Max(0.1, oBox.Height - stroke))
                };
                report.HasInner = false;
            }
            else
            {
                // Any other single panel is the inner profile, and its loop is kept so Propose can
                // decide between a rounded rectangle and a custom path.
                report.HasInner = true;
                report.InnerBox = panels[0].Box;
                report.InnerLoop = panels[0];
                report.InnerRadiusMm = EstimateCornerRadius(panels[0]);
            }
        }

        // horizontal fold: the dominant wide, hairline, mid-height, non-closing line
        if (report.FoldYMm == null && report.HasInner)
        {
            // Sums the length of near-horizontal straight segments (rise under 0.3, run over 1)
            // from straight-only sub-paths, keyed by mid-height rounded to the nearest 0.5. A
            // segment at mid-height 42.26 goes to key 42.5.
            var hBuckets = new Dictionary<double, double>();
            foreach (var sp in geo.Paths.Where(p => p.CurveSegments == 0 && p.Points.Count >= 2))
            {
                for (int i = 1; i < sp.Points.Count; i++)
                {
                    var a = sp.Points[i - 1]; var b = sp.Points[i];
                    if (Math.Abs(a.Y - b.Y) < 0.3 && Math.Abs(a.X - b.X) > 1.0)
                    {
                        double k = Math.Round((a.Y + b.Y) / 2.0 * 2.0) / 2.0;
                        hBuckets[k] = hBuckets.GetValueOrDefault(k) + Math.Abs(a.X - b.X);
                    }
                }
            }
            // Heights are tried from the most total length down, and the first one that qualifies
            // wins.
            foreach (var kv in hBuckets.OrderByDescending(g => g.Value))
            {
                double y = kv.Key;
                // The line must add up to at least half the inner width and lie more than 2 units
                // inside the inner box's top and bottom.
                if (kv.Value >= 0.5 * report.InnerBox.Width
                    && y > report.InnerBox.Y + 2 && y < report.InnerBox.Bottom - 2)
                {
                    // a fold within 0.5 of the outer's centre line snaps onto it
                    double foldY = report.Outer.Box.Y + report.Outer.Box.Height / 2.0;
                    report.FoldYMm = Math.Abs(y - foldY) <= 0.5 ? foldY : y;
                    report.FoldOnCentre = Math.Abs(y - foldY) <= 0.5;
                    // The visible spans are gathered at the bucket height y, not at the snapped
                    // fold height.
                    report.FoldSpans = MergeSpans(geo.Paths, y);
                    break;
                }
            }
        }
        // Without an inner profile, the outer's area sets the size limit for cutouts.
        double innerArea = report.HasInner ? report.InnerBox.Width * report.InnerBox.Height : outerArea;
        report.OpenCuts = openCuts;

        // open-ended die: a plain four-line outer rect as the only sizeable loop,
        // with open cut chains left over
        report.OuterIsOpen = report.Outer.CurveSegments == 0 && report.Outer.LineSegments == 4
            && loops.Count(l => l.Box.Width > 2 && l.Box.Height > 2) == 1
            && openCuts.Count > 0;

        // label artwork / indicia loops (neither panel nor outline):
        report.Cutouts = inUp.Where(l => !panels.Contains(l) && !report.MultiCuts.Contains(l)
            && l.Box.Width * l.Box.Height < 0.15 * innerArea).ToList();
        return report;
    }

    /// <summary>Stitch sub-paths that do not carry their own closepath into closed
    /// loops by shared endpoints. Chains that close on themselves become loops;
    /// the endpoint tolerance grows once when nothing else joins; as a last step a
    /// long chain whose ends share an X or Y axis is closed when another chain
    /// touches that axis. Callers that have no use for the leftover chains use the
    /// one-arg form.</summary>
    private static List<Loop> Stitch(List<PdfVectorReader.SubPath> paths) =>
        Stitch(paths, out _);

    private static List<Loop> Stitch(List<PdfVectorReader.SubPath> paths,
        out List<List<Point>> openCuts)
    {
        // Points are copied so that merging chains never changes the caller's sub-paths.
        var chains = paths
            .Where(p => !p.Closed && p.Points.Count >= 2)
            .Select(p => (new List<Point>(p.Points), p.CurveSegments, p.LineSegments)).ToList();
        var closed = paths.Where(p => p.Closed).Select(p => MakeLoop(p.Points, p.CurveSegments, p.LineSegments)).ToList();
        // Joins are first tried with a 0.35 tolerance. Each pass makes at most one change and then
        // restarts, so indexes are never used after a removal.
        double tol = 0.35;
        bool progressed = true;
        while (progressed && chains.Count > 0)
        {
            progressed = false;
            for (int i = 0; i < chains.Count && !progressed; i++)
            {
                var a = chains[i];
                // A chain counts as closed only if its ends meet and it has more than three
                // points, so a short stroke with a shared start and end stays open.
                if (Dist(a.Item1[0], a.Item1[^1]) <= tol && a.Item1.Count > 3)
                {
                    // a chain that closes on itself is a loop already
                    closed.Add(MakeLoop(a.Item1, a.Item2, a.Item3));
                    chains.RemoveAt(i);
                    progressed = true;
                    break;
                }
                for (int j = 0; j < chains.Count && !progressed; j++)
                    if (i != j)
                    {
                        var b = chains[j];
                        List<Point>? merged = null;
                        // The four cases cover every endpoint pairing. The other chain is reversed
                        // where needed so both run the same way, and Skip(1) drops the shared
                        // point so it is not repeated.
                        if (Dist(a.Item1[^1], b.Item1[0]) <= tol) merged = a.Item1.Concat(b.Item1.Skip(1)).ToList();
                        else if (Dist(a.Item1[^1], b.Item1[^1]) <= tol) merged = a.Item1.Concat(b.Item1.Reverse<Point>().Skip(1)).ToList();
                        else if (Dist(a.Item1[0], b.Item1[^1]) <= tol) merged = b.Item1.Concat(a.Item1.Skip(1)).ToList();
                        else if (Dist(a.Item1[0], b.Item1[0]) <= tol) merged = b.Item1.Reverse<Point>().Concat(a.Item1.Skip(1)).ToList();
                        if (merged != null)
                        {
                            var m = (merged, a.Item2 + b.Item2, a.Item3 + b.Item3);
                            // The merged chain takes the lower index and the higher one is
                            // removed, keeping the list compact.
                            chains[Math.Min(i, j)] = m;
                            chains.RemoveAt(Math.Max(i, j));
                            progressed = true;
                        }
                    }
            }
            // grow the tolerance once
            if (!progressed && chains.Count > 0 && tol < 1.2)
            {
                // Setting progressed forces another pass at the wider tolerance. Afterwards tol is
                // no longer below 1.2, so a later stall falls through to the last resort.
                tol = 1.2;
                progressed = true;
            }
            // last resort: close a long chain whose endpoints share an X or Y axis
            // when another chain touches that axis
            else if (!progressed && chains.Count > 0)
            {
                // Only chains with at least three points whose ends are aligned within 0.35 on X
                // or Y qualify. The ends must also be at least 20 apart, the chain must span at
                // least 20 both ways, and another chain must have a point on that shared line.
                for (int i = 0; i < chains.Count; i++)
                {
                    var c = chains[i];
                    if (c.Item1.Count < 3) continue;
                    var p0 = c.Item1[0];
                    var p1 = c.Item1[^1];
                    bool sameX = Math.Abs(p0.X - p1.X) <= 0.35, sameY = Math.Abs(p0.Y - p1.Y) <= 0.35;
                    if (!sameX && !sameY) continue;
                    double spanX = c.Item1.Max(p => p.X) - c.Item1.Min(p => p.X), spanY = c.Item1.Max(p => p.Y) - c.Item1.Min(p => p.Y);
                    if (Dist(p0, p1) < 20 || spanX < 20 || spanY < 20) continue;
                    if (!chains.Where((o, k) => k != i).Any(o => o.Item1.Any(q =>
                        (sameX ? Math.Abs(q.X - p0.X) <= 0.35 : Math.Abs(q.Y - p0.Y) <= 0.35))))
                        continue;
                    // Appending the start point closes the chain, which adds one straight segment
                    // to its line count.
                    var geom = new List<Point>(c.Item1) { p0 };
                    closed.Add(MakeLoop(geom, c.Item2, c.Item3 + 1));
                    chains.RemoveAt(i);
                    progressed = true;
                    break;
                }
            }
        }
        // Whatever never closed becomes an open cut, except chains under 2 units long, which are
        // dropped.
        openCuts = chains.Where(o => o.Item1.Count >= 2 && ChainLength(o.Item1) >= 2).Select(o => o.Item1).ToList();
        return closed;
    }

    /// <summary>Total polyline length of a point chain.</summary>
    static double ChainLength(List<Point> pts)
    {
        var total = 0.0;
        for (int i = 1; i < pts.Count; i++) total += Dist(pts[i - 1], pts[i]);
        return total;
    }

    /// <summary>
    /// The box is the plain min/max extent of the points, with no tolerance added.
    /// </summary>
    static Loop MakeLoop(List<Point> pts, int curves, int lines)
    {
        var xMin = pts.Min(p => p.X);
        var xMax = pts.Max(p => p.X);
        var yMin = pts.Min(p => p.Y);
        var yMax = pts.Max(p => p.Y);
        return new(pts, new Rect(xMin, yMin, xMax - xMin, yMax - yMin), curves, lines);
    }

    static double PolygonArea(List<Point> pts)
    {
        double a = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p1 = pts[i]; var p2 = pts[(i + 1) % pts.Count];
            a += p1.X * p2.Y - p2.X * p1.Y;
        }
        return Math.Abs(a) / 2.0;
    }

    static bool MatchesRoundedRect(Loop l, double radius) =>
        MaxDeviationMm(l, radius) <= DeviationTolMm;

    // maximum distance from any polyline vertex to the true outline of a
    // radius-`radius` rounded rect for the detected bounds -- zero radius
    // reduces to the nearest edge line.
    internal static double MaxDeviationMm(Loop l, double radius)
    {
        double w = l.Box.Width, h = l.Box.Height;
        if (w <= 0 || h <= 0) return 0;
        // The radius is clamped to between 0 and half the shorter side so the corner circles
        // always fit the box.
        double r = Math.Max(0, Math.Min(radius, Math.Min(w, h) / 2));
        double deviation = 0;
        foreach (var pt in l.Points)
        {
            // dxc and dyc are positive only when a point lies beyond where the straight edges end,
            // inside a corner square. There the error is its distance from the corner circle minus
            // the radius. For a box from 0 to 10 with r = 2, the point (0.5, 0.5) is 2.12 from the
            // centre (2, 2), giving a deviation of 0.12.
            double dxc = Math.Max(l.Box.X + r - pt.X, pt.X - (l.Box.Right - r));
            double dyc = Math.Max(l.Box.Y + r - pt.Y, pt.Y - (l.Box.Bottom - r));
            double d;
            if (dxc > 0 && dyc > 0) d = Math.Abs(Math.Sqrt(dxc * dxc + dyc * dyc) - r);
            else d = Math.Abs(Math.Min(Math.Min(pt.X - l.Box.X, l.Box.Right - pt.X), Math.Min(pt.Y - l.Box.Y, l.Box.Bottom - pt.Y)));
            deviation = Math.Max(deviation, d);
        }
        return deviation;
    }

    static Models.CutoutMm MakeCut(Loop c, Rect outer, double scale)
    {
        // Rounds to 0.05: 12.34 becomes 12.35 after 246.8 rounds to 247 and is divided by 20.
        double S(double v) => Math.Round(v * scale * 20) / 20;   // 0.05 mm grid
        double wmm = S(c.Box.Width), hmm = S(c.Box.Height);
        // A curved cut whose sides agree within the tolerance gets a radius of half its width (a
        // circle or stadium). Any other curved cut gets half its shorter side, and a straight one
        // gets zero.
        double radius = Math.Abs(wmm - hmm) <= DeviationTolMm && c.CurveSegments >= 2 ? wmm / 2
            : c.CurveSegments >= 2 ? Math.Min(wmm, hmm) / 2 : 0.0;
        var cut = new Models.CutoutMm
        {
            XMm = S(c.Box.X - outer.X),
            YMm = S(c.Box.Y - outer.Y),
            WidthMm = wmm,
            HeightMm = hmm,
            CornerRadiusMm = radius
        };
        // a recognisable rounded rect carries its corner radius;
        // anything else (die-cut silhouettes, ellipses) keeps its outline
        if (!MatchesRoundedRect(c, c.Box.Width * radius / Math.Max(0.001, wmm)))
            cut.PathData = ToSvgPath(c.Points, c.Box, scale);
        return cut;
    }

    /// <summary>Turns a die report into a media definition in mm, scaled so the
    /// inner (or else outer) width matches the anchor width.</summary>
    public static Models.MediaDefinition Propose(DieReport r, double anchorInnerWidthMm, string description,
        out double scale)
    {
        // Scale comes from the inner width when there is one, else the outer width. An anchor of
        // 50 over a width of 100 gives 0.5; a non-positive anchor or width leaves the scale at 1.
        double scWidth = r.HasInner ? r.InnerBox.Width : r.Outer.Box.Width;
        double sc = anchorInnerWidthMm > 0 && scWidth > 0 ? anchorInnerWidthMm / scWidth : 1.0;
        double S(double v) => Math.Round(v * sc * 20) / 20;   // 0.05 mm grid
        scale = sc;
        var m = new Models.MediaDefinition
        {
            Description = description,
            WidthMm = S(r.Outer.Box.Width),
            HeightMm = S(r.Outer.Box.Height),
            CornerRadiusMm = S(r.OuterRadiusMm)
        };
        // If the outline strays from a rounded rectangle with the fitted radius, it is written as
        // a path relative to the outer's top-left and the radius is cleared.
        if (MaxDeviationMm(r.Outer, r.OuterRadiusMm) > DeviationTolMm)
        {
            m.Shape = Models.MediaShape.Custom;
            m.OuterPathData = ToSvgPath(r.Outer.Points, r.Outer.Box, scale);
            m.CornerRadiusMm = 0;
        }
        if (r.HasInner)
        {
            m.InnerWidthMm = S(r.InnerBox.Width);
            m.InnerHeightMm = S(r.InnerBox.Height);
            // InnerLoop is set only for a single inner panel, so the two-panel fold union always
            // comes out rectangular.
            if (r.InnerLoop is { } inner && MaxDeviationMm(inner, r.InnerRadiusMm) > DeviationTolMm)
            {
                m.InnerShape = Models.MediaShape.Custom;
                // Inner path coordinates are measured from the outer's corner, not the inner's, so
                // they place the profile within the label.
                m.InnerPathData = ToSvgPath(inner.Points, r.Outer.Box, scale);
                m.InnerCornerRadiusMm = 0;
            }
            else
            {
                m.InnerShape = Models.MediaShape.Rectangle;
                m.InnerCornerRadiusMm = S(r.InnerRadiusMm);
            }
        }
        else
            m.InnerShape = Models.MediaShape.None;
        if (r.UpsAcross > 1 || r.UpsDown > 1)
        {
            m.UpsAcrossCount = r.UpsAcross;
            m.UpsPitchXMm = S(r.PitchXMm);
            if (r.UpsDown > 1)
            {
                // With several rows, the margin and web come straight from the page.
                m.UpsLeftMarginMm = S(r.Outer.Box.X);
                m.WebWidthMm = S(r.PageWMm);
            }
            else
            {
                // single-row print: margin + one pitch per up, centred
                double span = (r.UpsAcross - 1) * r.PitchXMm + r.Outer.Box.Width;
                double extra = Math.Max(0, r.PitchXMm - r.Outer.Box.Width);
                m.UpsLeftMarginMm = S(extra / 2);
                m.WebWidthMm = S(span + extra);
            }
        }
        if (r.UpsDown > 1)
        {
            m.UpsDownCount = r.UpsDown;
            m.UpsPitchYMm = S(r.PitchYMm);
            m.UpsTopMarginMm = S(r.Outer.Box.Y);
            m.WebHeightMm = S(r.PageHMm);
        }
        if (r.FoldYMm is { } fy)
        {
            // The fold and its span ends are stored relative to the outer's top-left corner.
            double foldMm = S(fy - r.Outer.Box.Y);
            m.HorizontalPerforationsMm = new() { foldMm };
            var fl = new Models.FoldLineMm { YMm = foldMm };
            // Stepping by pairs ignores a trailing unpaired value.
            for (int i = 0; i + 1 < r.FoldSpans.Count; i += 2)
            {
                fl.SpansMm.Add(S(r.FoldSpans[i] - r.Outer.Box.X));
                fl.SpansMm.Add(S(r.FoldSpans[i + 1] - r.Outer.Box.X));
            }
            m.FoldLinesMm.Add(fl);
        }
        foreach (var c in r.MultiCuts)
            m.MultiCutsMm.Add(MakeCut(c, r.Outer.Box, scale));
        foreach (var c in r.Cutouts)
            m.CutoutsMm.Add(MakeCut(c, r.Outer.Box, scale));
        foreach (var chain in r.OpenCuts)
            if (chain.Count >= 2)
            {
                // open cuts keep their chain as an open path relative to their own box
                var xMin = chain.Min(p => p.X); var yMin = chain.Min(p => p.Y);
                var xMax = chain.Max(p => p.X); var yMax = chain.Max(p => p.Y);
                double xmm = S(xMin - r.Outer.Box.X), ymm = S(yMin - r.Outer.Box.Y);
                double wmm = S(xMax - xMin), hmm = S(yMax - yMin);
                var cut = new Models.CutoutMm { XMm = xmm, YMm = ymm, WidthMm = wmm, HeightMm = hmm };
                cut.PathData = ToOpenSvgPath(chain, new(xMin, yMin, xMax - xMin, yMax - yMin), scale);
                m.OpenCutsMm.Add(cut);
            }
        return m;
    }

    static string ToOpenSvgPath(List<Point> pts, Rect origin, double scale)
    {
        var s = ToSvgPath(pts, origin, scale);
        // Only the closing command is removed, so the chain is drawn open.
        return s.EndsWith(" Z") ? s[..^2] : s;
    }

    static string ToSvgPath(List<Point> pts, Rect origin, double scale)
    {
        var sb = new StringBuilder();
        Point? prev = null;
        foreach (var p in pts)
        {
            // Each point is moved relative to origin, scaled, and snapped to 0.05.
            double x = Math.Round((p.X - origin.X) * scale * 20) / 20;   // 0.05 mm grid
            double y = Math.Round((p.Y - origin.Y) * scale * 20) / 20;
            var q = new Point(x, y);
            // A point within 0.25 of the last written point on both axes is skipped, so dense
            // flattened curves come out shorter. The first point always starts a move.
            if (prev.HasValue && Math.Abs(prev.Value.X - x) < 0.25 && Math.Abs(prev.Value.Y - y) < 0.25) continue;
            sb.Append(prev.HasValue ? " L " : "M ");
            // The invariant culture keeps a decimal point whatever the user's locale, and "0.##"
            // drops trailing zeros.
            sb.Append(x.ToString("0.##", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(y.ToString("0.##", CultureInfo.InvariantCulture));
            prev = q;
        }
        // The path is always closed, and with no points the result is just the closing command.
        sb.Append(" Z");
        return sb.ToString();
    }

    static double Dist(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Allows 0.3 of slack on every side but needs the inner to be under 98% of the outer's area.
    /// Two near-identical loops therefore never contain each other, which keeps duplicate copies
    /// both top-level.
    /// </summary>
    static bool Contains(Rect o, Rect i) =>
        i.X >= o.X - 0.3 && i.Y >= o.Y - 0.3 && i.Right <= o.Right + 0.3 && i.Bottom <= o.Bottom + 0.3
        && i.Width * i.Height < o.Width * o.Height * 0.98;

    /// <summary>Merge all straight horizontal segments at height y into sorted
    /// non-overlapping spans.</summary>
    static List<double> MergeSpans(List<PdfVectorReader.SubPath> paths, double y)
    {
        // Uses the same segment filter as the fold buckets, taking segments whose mid-height is
        // within 0.5 of y.
        var raw = new List<(double s, double e)>();
        foreach (var sp in paths.Where(p => p.CurveSegments == 0 && p.Points.Count >= 2))
            for (int i = 1; i < sp.Points.Count; i++)
            {
                var a = sp.Points[i - 1]; var b = sp.Points[i];
                if (Math.Abs(a.Y - b.Y) < 0.3 && Math.Abs(a.X - b.X) > 1.0
                    && Math.Abs((a.Y + b.Y) / 2.0 - y) <= 0.5)
                    raw.Add((Math.Min(a.X, b.X), Math.Max(a.X, b.X)));
            }
        var merged = new List<(double s, double e)>();
        foreach (var r in raw.OrderBy(s => s.s))
        {
            // Sorted starts let each span extend the last merged one when the gap is 0.05 or less.
            // (0,10), (10.03,20) and (25,30) become [0, 20, 25, 30].
            if (merged.Count > 0 && r.s <= merged[^1].e + 0.05)
                merged[^1] = (merged[^1].s, Math.Max(merged[^1].e, r.e));
            else
                merged.Add(r);
        }
        var result = new List<double>();
        foreach (var (s, e) in merged) { result.Add(s); result.Add(e); }
        return result;
    }

    /// <summary>
    /// Each loop is tried as a seed, and its group includes the seed itself. A size match is not
    /// transitive, so groups depend on the seed, and ties keep the first group found.
    /// </summary>
    static List<Loop> LargestCongruentGroup(IReadOnlyList<Loop> loops, double tol)
    {
        var best = new List<Loop>();
        foreach (var seed in loops)
        {
            var group = loops.Where(l => Congruent(seed.Box, l.Box, tol)).ToList();
            if (group.Count > best.Count) best = group;
        }
        return best;
    }

    /// <summary>
    /// Every loop is compared with the first one only; an empty or one-item list counts as
    /// congruent.
    /// </summary>
    static bool CongruentSet(IReadOnlyList<Loop> loops, double tol)
    {
        for (int i = 1; i < loops.Count; i++)
            if (!Congruent(loops[0].Box, loops[i].Box, tol)) return false;
        return true;
    }

    static bool Congruent(Rect a, Rect b, double tol) =>
        Math.Abs(a.Width - b.Width) <= tol && Math.Abs(a.Height - b.Height) <= tol;

    /// <summary>Fit one rounded corner: the circle centred inward from the bounding-box
    /// corner, found by a radius search minimising the mean squared distance of the
    /// corner-quadrant points from it.</summary>
    static double CornerRadius(Loop l, bool left, bool top)
    {
        // A loop drawn only with straight lines has square corners by definition.
        if (l.CurveSegments == 0) return 0;
        double cxr = left ? l.Box.X : l.Box.Right;
        double cyr = top ? l.Box.Y : l.Box.Bottom;
        // Only points within 12 units, and within half the shorter side, of the chosen box corner
        // are used, so points from other corners do not mix in.
        double span = Math.Min(12.0, Math.Min(l.Box.Width, l.Box.Height) / 2.0);
        var pts = l.Points.Where(p => Math.Abs(p.X - cxr) < span && Math.Abs(p.Y - cyr) < span).ToList();
        if (pts.Count < 4) return 0;
        // On a true arc of radius r, the point nearest the box corner lies r(√2 - 1) from it. A
        // nearest distance of 1.243 therefore suggests r ≈ 3, and the search scans 1.5 either side
        // in steps of 0.01.
        double rGuess = pts.Min(p => Dist(p, new Point(cxr, cyr))) / (Math.Sqrt(2) - 1.0);
        double bestR = 0, bestRms = double.MaxValue;
        for (double r = Math.Max(0.2, rGuess - 1.5); r <= rGuess + 1.5; r += 0.01)
        {
            double cx = left ? cxr + r : cxr - r;
            double cy = top ? cyr + r : cyr - r;
            // Only points on the corner side of the trial centre are fitted, so straight edges
            // past the arc do not distort the error.
            var quad = pts.Where(p => (left ? p.X <= cx : p.X >= cx) && (top ? p.Y <= cy : p.Y >= cy)).ToList();
            if (quad.Count < 4) continue;
            double rms = quad.Sum(p => Math.Pow(Dist(p, new Point(cx, cy)) - r, 2)) / quad.Count;
            if (rms < bestRms) { bestRms = rms; bestR = r; }
        }
        // Rejects radii of 0.3 or less and fits worse than 0.15 root-mean-square, returning zero
        // for a square corner.
        if (bestR <= 0.3 || Math.Sqrt(bestRms) > 0.15) return 0;
        // A radius of half the shorter side or more is also rejected and returns zero.
        if (bestR >= Math.Min(l.Box.Width, l.Box.Height) / 2.0) return 0;
        return bestR;
    }

    /// <summary>
    /// Corners in the order top-left, top-right, bottom-right, bottom-left.
    /// </summary>
    static double[] CornerRadii(Loop l) => new[]
    {
        CornerRadius(l, true, true), CornerRadius(l, false, true),
        CornerRadius(l, false, false), CornerRadius(l, true, false)
    };

    static double EstimateCornerRadius(Loop l)
    {
        var d = CornerRadii(l).Where(r => r > 0).ToList();
        // Returns the median of the non-zero radii, or the upper one of the middle pair for an
        // even count: [2, 3] gives 3. It returns zero when no corner is rounded.
        return d.Count > 0 ? d.OrderBy(r => r).ElementAt(d.Count / 2) : 0;
    }

    /// <summary>
    /// The gap between the largest and smallest non-zero corner radius. It is zero unless at least
    /// two corners are rounded.
    /// </summary>
    public static double CornerSpread(Loop l)
    {
        var d = CornerRadii(l).Where(r => r > 0).ToList();
        return d.Count >= 2 ? d.Max() - d.Min() : 0;
    }
}
