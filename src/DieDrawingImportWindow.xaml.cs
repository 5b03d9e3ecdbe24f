/*
 * Imports a vector die drawing into a window that measures it, shows the result and adds it to the
 * local media catalogue. Open_Click reads the file, analyses it into a report and renders the
 * page, then stores the report in window state and prefills the input boxes. UpdateSummary and
 * DrawOverlay both read that report. The summary is rebuilt from the current inputs, while the
 * overlay is redrawn whenever the window resizes. Add_Click rebuilds the same proposed entry as
 * the summary does, checks the catalogue for same-size and same-name entries, and then writes the
 * entry.
 */
using Microsoft.Win32;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Bratedex.LabelStudio
{
    /// <summary>
    /// Imports a vector die drawing: the measured die outlines are drawn over
    /// the rendered page, summarised, and the proposed media entry is added to
    /// the local catalogue in ProgramData (MediaCatalogue.local.json).
    /// </summary>
    public partial class DieDrawingImportWindow : Window
    {
        public DieDrawingImportWindow()
        {
            InitializeComponent();
            // The overlay scale depends on the canvas's actual size, so every resize must redraw
            // it. DrawOverlay returns early until a report and page image exist.
            SizeChanged += (_, _) => DrawOverlay();
        }

        /// <summary>
        /// Null until a drawing has been analysed successfully. Add_Click, UpdateSummary and
        /// DrawOverlay all do nothing while it is null.
        /// </summary>
        private DieDrawingImporter.DieReport? _report;
        private string _fileName = "";

        private async void Open_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Die drawing (PDF or Illustrator)|*.pdf;*.ai|PDF|*.pdf|Illustrator|*.ai",
                Title = "Open die drawing",
            };
            if (dialog.ShowDialog(this) != true) return;

            // State is cleared before the first await, so a failed or slow open never leaves the
            // previous drawing's report addable.
            _report = null;
            AddButton.IsEnabled = false;
            Overlay.Children.Clear();
            SummaryText.Text = "Reading drawing…";

            // The page size stays null if the page info cannot be read, and the vector reader is
            // then called without a page size.
            double? pageWPt = null, pageHPt = null;
            byte[] pdfBytes;
            try
            {
                // PDF page size up front, in points.
                pdfBytes = File.ReadAllBytes(dialog.FileName);
                // The bytes are kept so rendering can reuse them; an empty array after a failure
                // makes the render step read the file again.
                var info = await PdfImageImporter.ReadPageInfoAsync(pdfBytes, 0);
                pageWPt = info.Width; pageHPt = info.Height;
            }
            catch { pdfBytes = Array.Empty<byte>(); }

            var geometry = PdfVectorReader.Read(dialog.FileName, pageWPt, pageHPt, out var reason);
            // Analysis runs only when the reader returned at least one path; otherwise the report
            // stays null and the failure branch below runs.
            var report = geometry == null || geometry.Paths.Count == 0 ? null : DieDrawingImporter.Analyse(geometry);
            if (geometry == null || report == null)
            {
                // The reader's reason can be null even on failure, for example when paths were
                // read but analysis produced nothing, so a generic explanation stands in.
                string why = reason ?? "outlines were found but nothing stitched into closed die shapes";
                SummaryText.Text =
                    $"This drawing could not be read as a die: {why}. " +
                    "The importer expects vector die drawings (CAD/Illustrator exports). If this is one of ours and it still fails, send the file over — the parser grows against the real archive.";
                PageImage.Source = null;
                DropHint.Visibility = Visibility.Visible;
                return;
            }

            _report = report;
            _fileName = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
            // Fallback for the anchor: the inner die's width when there is one, otherwise the
            // outer width. Anchor() returns it whenever the anchor box is invalid.
            _measuredInnerW = report.HasInner ? report.InnerBox.Width : report.Outer.Box.Width;
            // The across gap is inferred as pitch minus outer width, floored at 0. For example,
            // pitch 53 mm and width 50 mm give 3 mm.
            double acrossInferred = Math.Max(0, report.PitchXMm - report.Outer.Box.Width);
            // If that inferred gap equals the along-web label gap within 0.15 mm, the repeats are
            // treated as running along the web. With the default gap of 3, the 53 − 50 example
            // above matches. The comparison reads GapBox as it is at open time.
            _repeatsRunAlongWeb = report.UpsAcross > 1
                && Math.Abs(acrossInferred - Gap()) <= 0.15;
            // Along-web or single repeats prefill one across with zero gap, so no multi-up layout
            // is proposed from them.
            AcrossBox.Text = (_repeatsRunAlongWeb || report.UpsAcross <= 1)
                ? "1"
                : report.UpsAcross.ToString(CultureInfo.InvariantCulture);
            GapAcrossBox.Text = (_repeatsRunAlongWeb || report.UpsAcross <= 1)
                ? "0"
                : acrossInferred.ToString("0.###", CultureInfo.InvariantCulture);
            // The anchor box starts at the measured width. Propose receives whatever the user
            // leaves here and reports the resulting scale.
            AnchorBox.Text = _measuredInnerW.ToString("0.##", CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(DescriptionBox.Text)) DescriptionBox.Text = _fileName.Replace('_', ' ');

            try
            {
                byte[] bytes = pdfBytes.Length > 0 ? pdfBytes : File.ReadAllBytes(dialog.FileName);
                // 150 pixels per inch divided by 25.4 mm per inch gives about 5.906 px/mm, so a
                // 210 mm wide page renders about 1240 px wide.
                const double pxPerMm = 150.0 / 25.4;
                var png = await PdfImageImporter.RenderPageAtSizeAsync(bytes, 0,
                    (uint)Math.Round(geometry.PageWMm * pxPerMm),
                    (uint)Math.Round(geometry.PageHMm * pxPerMm));
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                using (var ms = new MemoryStream(png))
                {
                    bmp.BeginInit();
                    // OnLoad decodes during EndInit, which lets the MemoryStream be disposed at
                    // the end of the using block. Freeze then makes the bitmap immutable.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                    PageImage.Source = bmp;
                }
            }
            catch { PageImage.Source = null; }

            DropHint.Visibility = Visibility.Collapsed;
            AddButton.IsEnabled = true;
            UpdateSummary();
            DrawOverlay();
        }

        private double _measuredInnerW;
        private bool _repeatsRunAlongWeb;

        /// <summary>
        /// Only the summary depends on the typed values; the overlay is drawn in the report's own
        /// units and does not change.
        /// </summary>
        private void Anchor_Changed(object sender, RoutedEventArgs e) => UpdateSummary();

        /// <summary>
        /// A decimal comma is accepted by turning it into a point. Anything unparsable, zero or
        /// negative falls back to the measured width.
        /// </summary>
        private double Anchor()
        {
            if (!double.TryParse(AnchorBox.Text.Trim().Replace(",", "."), NumberStyles.Any,
                CultureInfo.InvariantCulture, out double anchor) || anchor <= 0)
                return _measuredInnerW;
            return anchor;
        }

        /// <summary>
        /// An invalid or negative entry gives a 3 mm gap, while an explicit 0 is kept.
        /// </summary>
        private double Gap()
        {
            if (!double.TryParse(GapBox.Text.Trim().Replace(",", "."), NumberStyles.Any,
                CultureInfo.InvariantCulture, out double gap) || gap < 0)
                return 3;
            return gap;
        }

        /// <summary>
        /// Invalid input or a count below 1 means a single label across.
        /// </summary>
        private int AcrossCount()
        {
            if (!int.TryParse(AcrossBox.Text.Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int across) || across < 1)
                return 1;
            return across;
        }

        /// <summary>
        /// Invalid or negative input means no gap across.
        /// </summary>
        private double GapAcross()
        {
            if (!double.TryParse(GapAcrossBox.Text.Trim().Replace(",", "."), NumberStyles.Any,
                CultureInfo.InvariantCulture, out double g) || g < 0)
                return 0;
            return g;
        }

        /// <summary>
        /// For several across, the pitch is label width plus gap, with half a gap at the left and a
        /// web of across × (width + gap). For example, 3 across at 50 mm with a 3 mm gap gives
        /// pitch 53, margin 1.5 and web 159. A single label zeroes all of these so no layout is
        /// stored.
        /// </summary>
        private void ApplyWebLayout(MediaDefinition def)
        {
            int across = AcrossCount();
            double gap = GapAcross();
            if (across > 1)
            {
                def.UpsAcrossCount = across;
                def.UpsPitchXMm = Math.Round(def.WidthMm + gap, 3);
                def.UpsLeftMarginMm = Math.Round(gap / 2, 3);
                def.WebWidthMm = Math.Round(across * def.WidthMm + across * gap, 3);
            }
            else
            {
                def.UpsAcrossCount = 1;
                def.UpsPitchXMm = 0;
                def.UpsLeftMarginMm = 0;
                def.WebWidthMm = 0;
            }
        }

        /// <summary>
        /// Builds the proposed entry exactly as Add_Click does, so the summary describes what would
        /// be stored. Drawing distances are multiplied by the returned scale to become entry
        /// millimetres.
        /// </summary>
        private void UpdateSummary()
        {
            if (_report == null) return;
            var def = DieDrawingImporter.Propose(_report, Anchor(), DescriptionBox.Text, out double scale);
            def.GapMm = Gap();
            ApplyWebLayout(def);
            string repeatNote = _repeatsRunAlongWeb
                ? $"\nThe drawing's {_report.UpsAcross} repeats sit {_report.PitchXMm * scale - def.WidthMm:0.###} mm apart — the same as the label gap you entered. Either the drawing's across gap is wrong, or these are successive labels ALONG the web. Either way, take the across figures from the die sheet below."
                : _report.UpsAcross > 1 || _report.UpsDown > 1
                    ? $"\nDrawing shows {Math.Max(1, _report.UpsAcross)} across × {Math.Max(1, _report.UpsDown)} down (pitch {_report.PitchXMm * scale:0.###}" +
                      (_report.UpsDown > 1 ? $" / {_report.PitchYMm * scale:0.###}" : "") + " mm)."
                    : "";
            // The drawing's scaled gap is compared with the entered across gap. For example, 3.2
            // mm against 3 mm differs by more than 0.05, so a note says the entered figure wins.
            if (_report.UpsAcross > 1 && AcrossCount() > 1)
            {
                double drawingGap = _report.PitchXMm * scale - def.WidthMm;
                if (Math.Abs(drawingGap - GapAcross()) > 0.05)
                    repeatNote += $"\nNote: the drawing has {drawingGap:0.###} mm between labels, you entered {GapAcross():0.###} mm — the die sheet figure is stored (the drawing's spacing is ignored).";
            }
            if (def.UpsAcrossCount > 1)
                repeatNote += $"\nWeb layout: {def.UpsAcrossCount} across, gap {GapAcross():0.###} mm — pitch {def.UpsPitchXMm:0.###} mm, web ≈ {def.WebWidthMm:0.###} mm. STORED with the entry: selecting this media prints {def.UpsAcrossCount}-up automatically; you design one label.";
            // Only cut-outs carrying non-blank path data count as measured contours. The rest are
            // counted in the total only.
            int measuredCount = def.CutoutsMm.Count(c => !string.IsNullOrWhiteSpace(c.PathData));
            // Each optional line appears only when its condition holds. The corner spread is
            // tested against 0.2 in unscaled report units but shown scaled. Fold spans are stored
            // as value pairs, so 6 values mean 3 cut spans and 2 ties.
            SummaryText.Text =
                $"Outer die: {def.WidthMm:0.##} × {def.HeightMm:0.##} mm" + (def.CornerRadiusMm > 0 ? $" (r≈{def.CornerRadiusMm:0.#})" : "") + "\n" +
                (def.InnerShape == MediaShape.None
                    ? "Inner die: none — single-cut label\n"
                    : def.InnerShape == MediaShape.Custom
                        ? $"Inner die: custom contour ({def.InnerWidthMm:0.##} × {def.InnerHeightMm:0.##} mm bounds)\n"
                        : $"Inner die: {def.InnerWidthMm:0.##} × {def.InnerHeightMm:0.##} mm" +
                          (def.InnerCornerRadiusMm > 0 ? $" (r≈{def.InnerCornerRadiusMm:0.#})" : "") + "\n") +
                (def.HorizontalPerforationsMm.Count > 0
                    ? $"Fold: {def.HorizontalPerforationsMm[0]:0.###} mm from outer top" + (_report.FoldOnCentre ? " (centre of the carrier)" : "") + "\n"
                    : "") +
                (DieDrawingImporter.CornerSpread(_report.Outer) > 0.2
                    ? $"Corner radii differ across the four corners (spread {DieDrawingImporter.CornerSpread(_report.Outer) * scale:0.##} mm) — the entry stores one radius; check the die sheet.\n"
                    : "") +
                (_report.StrokeOutlineMm is { } stroke
                    ? $"Die lines are EXPANDED outlines ({stroke * scale:0.###} mm wide) — measured on the centreline.\n"
                    : "") +
                (def.MultiCutsMm.Count > 0
                    ? $"Multi-cut sheet: {def.MultiCutsMm.Count} inner labels of {def.MultiCutsMm[0].WidthMm:0.##} × {def.MultiCutsMm[0].HeightMm:0.##} mm ({_report.MultiCutsAcross} across × {_report.MultiCutsDown} down)" +
                      (def.MultiCutsMm[0].CornerRadiusMm > 0 ? $" (r≈{def.MultiCutsMm[0].CornerRadiusMm:0.#})" : "") + " — stored as die-line guides; design all of them on the one carrier.\n"
                    : "") +
                (def.FoldLinesMm.Count > 0 && def.FoldLinesMm[0].SpansMm.Count > 2
                    ? $"Fold line: {def.FoldLinesMm[0].SpansMm.Count / 2} cut spans with {def.FoldLinesMm[0].SpansMm.Count / 2 - 1} tie(s)\n"
                    : "") +
                (_report.OuterIsOpen
                    ? "OUTLINE IS OPEN — no closed die shape was found, so the size above is the extent of the drawn cut lines. Confirm it against the die sheet before adding.\n"
                    : "") +
                (def.OpenCutsMm.Count > 0
                    ? $"Open cut lines: {def.OpenCutsMm.Count} (closure slots, tear cuts — kept as die lines)\n"
                    : "") +
                $"Cut-outs: {def.CutoutsMm.Count}" +
                (measuredCount > 0 ? $" ({measuredCount} with measured contours — butterfly holes, tabs and the like)" : "") +
                $"\nLabel gap: {Gap():0.###} mm (entered, not measured)" +
                $"\nDrawing scale: {scale:0.####}" + repeatNote;
        }

        /// <summary>
        /// Fits the page into the canvas with one uniform factor k and centres it. For example, an
        /// 800×600 canvas and a 200×100 mm page give k = min(4, 6) = 4, a drawn size of 800×400, ox
        /// = 0 and oy = 100.
        /// </summary>
        private void DrawOverlay()
        {
            Overlay.Children.Clear();
            if (_report == null || PageImage.Source is not System.Windows.Media.Imaging.BitmapSource) return;
            double cw = Overlay.ActualWidth, ch = Overlay.ActualHeight;
            // Skips drawing while the canvas has no real size yet, for example before the first
            // layout pass.
            if (cw < 10 || ch < 10) return;
            double k = Math.Min(cw / _report.PageWMm, ch / _report.PageHMm);
            double ox = (cw - _report.PageWMm * k) / 2, oy = (ch - _report.PageHMm * k) / 2;

            // Draws a report-unit rectangle at canvas position offset + coordinate × k. The corner
            // radius is scaled by the same k.
            void Rect(Rect r, System.Windows.Media.Brush stroke, double thickness, double radiusMm = 0, System.Windows.Media.DoubleCollection? dash = null)
            {
                var shape = new System.Windows.Shapes.Rectangle
                {
                    Width = r.Width * k, Height = r.Height * k,
                    Stroke = stroke, StrokeThickness = thickness, StrokeDashArray = dash,
                    RadiusX = radiusMm * k, RadiusY = radiusMm * k,
                };
                Canvas.SetLeft(shape, ox + r.X * k);
                Canvas.SetTop(shape, oy + r.Y * k);
                Overlay.Children.Add(shape);
            }

            // The points are only scaled, and the centring offset is applied once through the
            // polygon's canvas position.
            void LoopShape(DieDrawingImporter.Loop loop, System.Windows.Media.Brush stroke, double thickness)
            {
                var poly = new System.Windows.Shapes.Polygon
                {
                    Stroke = stroke, StrokeThickness = thickness,
                    Points = new PointCollection(loop.Points.Select(p => new System.Windows.Point(p.X * k, p.Y * k)))
                };
                Canvas.SetLeft(poly, ox);
                Canvas.SetTop(poly, oy);
                Overlay.Children.Add(poly);
            }

            // The first repeat is drawn solid. The loop then places the other repeats as dashed
            // copies shifted by whole pitches.
            Rect(_report.Outer.Box, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 79, 160)),
                2, _report.OuterRadiusMm);
            // Math.Max(1, …) makes counts of zero behave as one, so the loops still visit the
            // origin, which is skipped.
            for (int down = 0; down < Math.Max(1, _report.UpsDown); down++)
                for (int across = 0; across < Math.Max(1, _report.UpsAcross); across++)
                {
                    if (across == 0 && down == 0) continue;   // the origin instance drawn above
                    var repeat = new Rect(
                        _report.Outer.Box.X + across * _report.PitchXMm,
                        _report.Outer.Box.Y + down * _report.PitchYMm,
                        _report.Outer.Box.Width, _report.Outer.Box.Height);
                    Rect(repeat, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(110, 147, 196)),
                        1.6, _report.OuterRadiusMm, new DoubleCollection { 4, 3 });
                }

            // An exact inner contour is preferred; otherwise the inner bounding box is drawn with
            // its radius.
            if (_report.InnerLoop is { } innerLoop) LoopShape(innerLoop, System.Windows.Media.Brushes.Magenta, 1.6);
            else if (_report.HasInner) Rect(_report.InnerBox, System.Windows.Media.Brushes.Magenta, 1.6, _report.InnerRadiusMm);

            foreach (var cut in _report.Cutouts)
                LoopShape(cut, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(141, 198, 63)), 1.4);

            // Multi-cut sheets: the inner labels are drawn as die lines.
            foreach (var cut in _report.MultiCuts)
                LoopShape(cut, System.Windows.Media.Brushes.Magenta, 1.4);

            // Open cut lines (closure slots, tear cuts) stay open on screen and
            // in the model — a cutout LOOP would be punched out for nothing.
            foreach (var stroke in _report.OpenCuts)
            {
                var line = new System.Windows.Shapes.Polyline
                {
                    Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(141, 198, 63)),
                    StrokeThickness = 1.4,
                    Points = new PointCollection(stroke.Select(p => new System.Windows.Point(p.X * k, p.Y * k))),
                };
                // Like the loops, polylines carry only scaled points, and the offset comes from
                // the canvas position.
                Canvas.SetLeft(line, ox);
                Canvas.SetTop(line, oy);
                Overlay.Children.Add(line);
            }

            // The fold line (magenta, dashed) is a perforation, not a die cut.
            if (_report.FoldYMm is { } fold)
            {
                // The fold spans the inner box's width at the fold height, so it depends on
                // InnerBox even when no inner die was drawn.
                var line = new Line
                {
                    X1 = ox + _report.InnerBox.X * k, X2 = ox + _report.InnerBox.Right * k,
                    Y1 = oy + fold * k, Y2 = oy + fold * k,
                    Stroke = System.Windows.Media.Brushes.Magenta, StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 5, 3 }
                };
                Overlay.Children.Add(line);
            }
        }

        // ---------------------------------------------------------------- menu / buttons

        private void Manage_Click(object sender, RoutedEventArgs e)
        {
            // Modal and owned by this window, so import stays blocked until the local entries
            // dialog closes.
            var dialog = new ManageLocalEntriesWindow { Owner = this };
            dialog.ShowDialog();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            if (_report == null) return;

            // A blank description falls back to the file name without extension, and the same text
            // is used for the name match below.
            string desc = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? _fileName : DescriptionBox.Text.Trim();
            // Rebuilt from the current inputs rather than reused from the summary. The scale is
            // not needed here.
            var def = DieDrawingImporter.Propose(_report, Anchor(), desc, out _);
            def.GapMm = Gap();
            ApplyWebLayout(def);

            // Media of the same size already in the catalogue: ask before adding another.
            var sameSize = MediaCatalogue.Load()
                .Where(m => Math.Abs(m.WidthMm - def.WidthMm) <= 0.1 && Math.Abs(m.HeightMm - def.HeightMm) <= 0.1)
                .Select(m => m.Description)
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Take(3)
                .ToList();
            if (sameSize.Count > 0)
            {
                var proceed = MessageBox.Show(this,
                    $"The catalogue already holds media of {def.WidthMm:0.##} × {def.HeightMm:0.##} mm:\n\n" +
                    string.Join("\n", sameSize.Select(d => "  • " + d)) +
                    "\n\nAdd this import as an additional entry anyway?",
                    "Die drawing import", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (proceed != MessageBoxResult.Yes) return;
            }

            // Only the local entries are checked for a name clash, using a case-insensitive
            // comparison.
            var local = MediaCatalogue.LoadLocal();
            int existing = local.FindIndex(m => string.Equals(m.Description, desc, StringComparison.OrdinalIgnoreCase));
            string? error;
            if (existing >= 0)
            {
                var answer = MessageBox.Show(this,
                    "A local entry called “" + desc + "” already exists.\n\nReplace it with this import (recommended — keeps one entry and picks up the newly measured geometry), or add a second entry with the same name?\n\nYes = replace · No = add another",
                    "Die drawing import", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel) return;
                if (answer == MessageBoxResult.Yes)
                {
                    // Replacing keeps the entry's position in the list and rewrites the whole
                    // local file. The other branches append one entry instead.
                    local[existing] = def;
                    error = MediaCatalogue.SaveLocal(local);
                }
                else
                {
                    error = MediaCatalogue.Append(def);
                }
            }
            else
            {
                error = MediaCatalogue.Append(def);
            }

            // A null result from SaveLocal or Append means the write succeeded; otherwise the
            // returned text is shown in the warning below.
            if (error == null)
            {
                MessageBox.Show(this,
                    "“" + desc + "” added to your local catalogue.\n\nAuthored entries live in ProgramData (MediaCatalogue.local.json) — no elevation needed, and they survive upgrades. Restart Studio to see the new size in the MEDIA panel. To ship an entry to every installation, fold the local file into the next release's catalogue.",
                    "Die drawing import", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MessageBox.Show(this,
                "The catalogue could not be written:\n\n" + error + "\n\nAuthored entries are written to ProgramData (MediaCatalogue.local.json), which is normally writable without elevation — check permissions on %ProgramData%\\QuateTo.",
                "Die drawing import", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
