/*
 * Renders a label's merged layout into an in-memory bitmap at a fixed resolution and wraps the
 * pixels in a sampler that averages ink coverage per plate. Measure must run first. The sampler's
 * split methods then read the same pixel buffer and differ only in how they move gray onto K and
 * whether a gamma tone map is applied. Every pixel weighs the same, so results are area averages
 * in the range 0..1.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Rendering;

namespace Bratedex.LabelStudio.Services;

/// <summary>Ink-cost estimation: measures how much of each process ink a label layout puts down, rendered in
/// memory exactly like the printing path (<see cref="LabelRenderer" /> — Data File merge, barcodes and fonts
/// included), then applies a profile's Gray Component Replacement to split coverage into
/// K plus the CMY shade ink actually consumed.</summary>
public static class CostEstimator
{
    /// <summary>
    /// Fixed sampling grid, e.g. a 100 mm wide label becomes 100 / 25.4 × 150 ≈ 591 pixels;
    /// coverage is an average, so the grid affects precision, not scale.
    /// </summary>
    private const double MeasureDpi = 150;

    /// <summary>Rasterizes the resolved layout for cost measurement, so the estimate counts the Data File and
    /// Counter values the job will print with (<paramref name="ctx" />).</summary>
    public static CoverageSampler? Measure(LabelTemplate template, MergeContext ctx)
    {
        try
        {
            var w = template.Media.WidthMm;
            var h = template.Media.HeightMm;
            if (w <= 0 || h <= 0)
                return null;

            // Sizes of zero or less returned null above; tiny labels are held to at least 8 pixels
            // a side.
            var pxW = Math.Max(8, (int)Math.Round(w / 25.4 * MeasureDpi));
            var pxH = Math.Max(8, (int)Math.Round(h / 25.4 * MeasureDpi));
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Maps the layout's device-independent width onto pxW pixels; the same factor is
                // used vertically, so pxH can differ from the scaled height by rounding.
                var scale = pxW / Units.MmToDiu(w);
                dc.PushTransform(new ScaleTransform(scale, scale));
                // White paper underneath makes uncovered areas count as no ink rather than as
                // transparent pixels.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, Units.MmToDiu(w), Units.MmToDiu(h)));
                LabelRenderer.RenderLabel(dc, template, ctx, null, false);
                dc.Pop();
            }

            // At 96 DPI one device-independent unit is one pixel, matching the scale above.
            // Pbgra32 stores each pixel as four bytes in blue, green, red, alpha order.
            var rtb = new RenderTargetBitmap(pxW, pxH, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(visual);
            var stride = pxW * 4;
            var raw = new byte[stride * pxH];
            // Rows are tightly packed, with a stride of exactly four bytes per pixel.
            rtb.CopyPixels(raw, stride, 0);
            return new CoverageSampler(raw);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Coverage of each process ink (0..1, tone-map applied) after profile GCR split.</summary>
    public sealed record Coverage(double C, double M, double Y, double K);

    /// <summary>Tone-mapped RGB coverage of a rendered label, ready for GCR estimation.</summary>
    public sealed class CoverageSampler
    {
        /// <summary>
        /// Pbgra32 bytes, four per pixel; only the first three of each group are read, and alpha is
        /// ignored.
        /// </summary>
        private readonly byte[] _pixels;

        public CoverageSampler(byte[] pixels)
        {
            _pixels = pixels;
        }

        /// <summary>Measures ink coverage with GCR: per-pixel K = min(C,M,Y) × <paramref name="gcr" />, the
        /// remainder per shade. <paramref name="gcr" /> 0..1 is the share of gray moved onto K;
        /// <paramref name="gamma" /> is the profile's tone map applied to every plate (1 = raw).</summary>
        public Coverage SplitAfinia(double gcr, double gamma)
        {
            // gcr outside 0..1 is clamped; gamma is not.
            gcr = Math.Clamp(gcr, 0, 1);
            double sumC = 0, sumM = 0, sumY = 0, sumK = 0;
            long count = 0;
            for (var i = 0; i < _pixels.Length; i += 4)
            {
                // With Pbgra32 byte order, blue is the first byte and red the third, so cC below
                // is 1 minus red and cY is 1 minus blue.
                var b = _pixels[i] / 255.0;
                var g = _pixels[i + 1] / 255.0;
                var r = _pixels[i + 2] / 255.0;
                var cC = 1 - r;         // C ink printed by this pixel (0..1)
                var cM = 1 - g;
                var cY = 1 - b;
                // Example: inks C 0.6, M 0.4, Y 0.5 with gcr 0.5 give k 0.2 and shades 0.4, 0.2,
                // 0.3, without rescaling.
                var k = Math.Min(cC, Math.Min(cM, cY)) * gcr;
                cC = Math.Max(0, cC - k);
                cM = Math.Max(0, cM - k);
                cY = Math.Max(0, cY - k);
                // Gamma is applied after the split, to K as well, and skipped when it is 1.
                if (Math.Abs(gamma - 1) > 1e-9)
                {
                    cC = Math.Pow(cC, gamma);
                    cM = Math.Pow(cM, gamma);
                    cY = Math.Pow(cY, gamma);
                    k = Math.Pow(k, gamma);
                }
                sumC += cC;
                sumM += cM;
                sumY += cY;
                sumK += k;
                count++;
            }

            // An empty pixel array gives zero coverage instead of dividing by zero.
            return count == 0
                ? new Coverage(0, 0, 0, 0)
                : new Coverage(Math.Clamp(sumC / count, 0, 1), Math.Clamp(sumM / count, 0, 1),
                    Math.Clamp(sumY / count, 0, 1), Math.Clamp(sumK / count, 0, 1));
        }

        /// <summary>Fraction of the label receiving any ink at all.</summary>
        public double InkedFraction()
        {
            long inked = 0, total = 0;
            for (var i = 0; i < _pixels.Length; i += 4)
            {
                var b = _pixels[i] / 255.0;
                var g = _pixels[i + 1] / 255.0;
                var r = _pixels[i + 2] / 255.0;
                // The darkest channel carries the most ink. Example: a darkest channel of 250/255
                // leaves 0.0196 ink and is not counted; 249/255 leaves 0.0235 and is.
                if (1 - Math.Min(r, Math.Min(g, b)) > 0.02)   // inked where any plate exceeds 2% of full
                    inked++;
                total++;
            }

            return total == 0 ? 0 : (double)inked / total;
        }

        /// <summary>Tone-corrected split: K takes <paramref name="gcr" /> × the smallest channel ink, the shades
        /// are rescaled over the remainder, and the profile's tone map (<paramref name="gamma" />) is applied to
        /// every plate. With gamma 1 this is <see cref="Split" />.</summary>
        public Coverage SplitEpson(double gcr, double gamma)
        {
            // At gamma 1 this delegates to Split, so both methods agree there.
            if (Math.Abs(gamma - 1) < 1e-9)
                return Split(gcr);
            gcr = Math.Clamp(gcr, 0, 1);
            double sumC = 0, sumM = 0, sumY = 0, sumK = 0;
            long count = 0;
            for (var i = 0; i < _pixels.Length; i += 4)
            {
                var b = _pixels[i] / 255.0;
                var g = _pixels[i + 1] / 255.0;
                var r = _pixels[i + 2] / 255.0;
                // kd is gcr times the smallest of the three inks, since the brightest channel
                // marks the least ink.
                var kd = gcr * (1 - Math.Max(r, Math.Max(g, b)));
                var scale = 1 - kd;
                // scale reaches 0 only for a full-black pixel at gcr 1; that pixel then adds K
                // only.
                if (scale > 0)
                {
                    sumC += Math.Pow(Math.Clamp((1 - r - kd) / scale, 0, 1), gamma);
                    sumM += Math.Pow(Math.Clamp((1 - g - kd) / scale, 0, 1), gamma);
                    sumY += Math.Pow(Math.Clamp((1 - b - kd) / scale, 0, 1), gamma);
                }

                sumK += Math.Pow(kd, gamma);
                count++;
            }

            // Unlike Split, the averages here are not clamped.
            return count == 0 ? new Coverage(0, 0, 0, 0) : new Coverage(sumC / count, sumM / count, sumY / count, sumK / count);
        }

        /// <summary>Split without tone map: the K plate is <paramref name="gcr" /> × the smallest channel ink,
        /// and C/M/Y carry only the shade remainder, rescaled over what K leaves.</summary>
        public Coverage Split(double gcr)
        {
            gcr = Math.Clamp(gcr, 0, 1);
            double sumC = 0, sumM = 0, sumY = 0, sumK = 0;
            long count = 0;
            for (var i = 0; i < _pixels.Length; i += 4)
            {
                var b = _pixels[i] / 255.0;
                var g = _pixels[i + 1] / 255.0;
                var r = _pixels[i + 2] / 255.0;
                // Example: inks C 0.6, M 0.4, Y 0.5 with gcr 0.5 give replaced 0.2 and scale 0.8,
                // so C 0.5, M 0.25, Y 0.375 and K 0.2.
                var replaced = gcr * (1 - Math.Max(r, Math.Max(g, b)));  // K part removed per pixel
                var scale = 1 - replaced;
                // Near-total replacement skips the shades to avoid dividing by almost zero; the
                // pixel still counts toward the average.
                if (scale > 0.0005)
                {
                    sumC += Math.Clamp((1 - r - replaced) / scale, 0, 1);
                    sumM += Math.Clamp((1 - g - replaced) / scale, 0, 1);
                    sumY += Math.Clamp((1 - b - replaced) / scale, 0, 1);
                }

                sumK += replaced;
                count++;
            }

            return count == 0 ? new Coverage(0, 0, 0, 0) : new Coverage(Math.Clamp(sumC / count, 0, 1), Math.Clamp(sumM / count, 0, 1), Math.Clamp(sumY / count, 0, 1), Math.Clamp(sumK / count, 0, 1));
        }
    }
}
