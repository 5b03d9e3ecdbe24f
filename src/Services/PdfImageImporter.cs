/*
 * Converts PDF pages into image bytes through Windows.Data.Pdf, either straight from a file path
 * at a fixed import resolution or from PDF bytes held in memory at a pixel size the caller picks.
 * The path-based methods serve import, and also return page count and page size in millimetres.
 * EnsureRasterAsync works on an ImageElement that keeps its PDF as base64 in PdfData. It measures
 * the element's existing raster against the target resolution and, only when that raster is too
 * coarse or too fine, re-renders through RenderPageAtSizeAsync and overwrites ImageData.
 * EnsureRastersForPrint runs that check over every PDF-backed element of a template and blocks
 * until all are done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Rendering;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT;

namespace Bratedex.LabelStudio.Services;

public static class PdfImageImporter
{
    /// <summary>
    /// Import resolution in dots per inch, also the default print target.
    /// </summary>
    public const double ImportDpi = 600d;
    /// <summary>
    /// Upper bound on the longer side, in pixels, of a raster made by EnsureRasterAsync.
    /// </summary>
    public const int MaxRenderPx = 12000;

    public static bool IsPdf(string path)
    {
        return Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<(byte[] Png, int PageCount, double WidthMm, double HeightMm)> RenderFirstPageAsync(string path)
    {
        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
        var document = await PdfDocument.LoadFromFileAsync(file);
        if (document.PageCount == 0)
        {
            throw new InvalidDataException("The PDF contains no pages.");
        }

        using var page = document.GetPage(0);
        // page.Size is in 1/96-inch units, so this is 6.25: a page 96 units wide, one inch,
        // renders 600 pixels wide.
        double scale = ImportDpi / 96d;
        var options = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Max(1d, Math.Round(page.Size.Width * scale)),
            DestinationHeight = (uint)Math.Max(1d, Math.Round(page.Size.Height * scale))
        };

        using var stream = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(stream, options);
        // The buffer is sized from the rendered stream, so it holds exactly the encoded image.
        var bytes = new byte[stream.Size];
        using (var reader = new DataReader(stream.GetInputStreamAt(0)))
        {
            await reader.LoadAsync((uint)stream.Size);
            reader.ReadBytes(bytes);
        }

        // 96 units make 25.4 mm, so a page 816 units wide gives 215.9 mm.
        double widthMm = page.Size.Width / 96d * 25.4;
        double heightMm = page.Size.Height / 96d * 25.4;
        return (bytes, (int)document.PageCount, widthMm, heightMm);
    }

    public static async Task<List<byte[]>> RenderAllPagesAsync(string path)
    {
        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
        var document = await PdfDocument.LoadFromFileAsync(file);
        // A document with no pages yields an empty list here instead of the exception
        // RenderFirstPageAsync throws.
        var pages = new List<byte[]>((int)document.PageCount);
        double scale = ImportDpi / 96d;

        for (uint i = 0; i < document.PageCount; i++)
        {
            using var page = document.GetPage(i);
            var options = new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Max(1d, Math.Round(page.Size.Width * scale)),
                DestinationHeight = (uint)Math.Max(1d, Math.Round(page.Size.Height * scale))
            };

            using var stream = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(stream, options);
            var bytes = new byte[stream.Size];
            using var reader = new DataReader(stream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)stream.Size);
            reader.ReadBytes(bytes);
            pages.Add(bytes);
        }

        return pages;
    }

    public static async Task<(int PageCount, double Width, double Height)> ReadPageInfoAsync(byte[] pdfBytes, int pageIndex)
    {
        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(pdfBytes);
            await writer.StoreAsync();
        }

        var document = await PdfDocument.LoadFromStreamAsync(stream);
        // Clamps the requested index into the document's pages: with 3 pages, -2 becomes 0 and 7
        // becomes 2.
        uint index = (uint)Math.Min(Math.Max(0, pageIndex), (int)document.PageCount - 1);
        using var page = document.GetPage(index);
        // MediaBox width and height are returned as they are, with no conversion to millimetres.
        var mediaBox = page.Dimensions.MediaBox;
        return ((int)document.PageCount, mediaBox.Width, mediaBox.Height);
    }

    public static async Task<byte[]> RenderPageAtSizeAsync(byte[] pdfBytes, int pageIndex, uint destW, uint destH)
    {
        using var source = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(source.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(pdfBytes);
            await writer.StoreAsync();
        }

        var document = await PdfDocument.LoadFromStreamAsync(source);
        if (document.PageCount == 0)
        {
            throw new InvalidDataException("The PDF contains no pages.");
        }

        uint index = (uint)Math.Min(Math.Max(0, pageIndex), (int)document.PageCount - 1);
        using var page = document.GetPage(index);
        // A zero width or height is raised to 1, because a render needs at least one pixel on each
        // side.
        var options = new PdfPageRenderOptions
        {
            DestinationWidth = Math.Max(1u, destW),
            DestinationHeight = Math.Max(1u, destH)
        };

        using var output = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(output, options);
        var bytes = new byte[output.Size];
        using var reader = new DataReader(output.GetInputStreamAt(0));
        await reader.LoadAsync((uint)output.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Returns true only when ImageData was replaced. Missing PDF data, a non-positive size, a
    /// raster already within range, or any exception all give false.
    /// </summary>
    public static async Task<bool> EnsureRasterAsync(ImageElement el, double targetDpi)
    {
        try
        {
            if (string.IsNullOrEmpty(el.PdfData) || el.WidthMm <= 0d || el.HeightMm <= 0d)
            {
                return false;
            }

            // A 50 × 30 mm element at 600 dpi uses 23.62 px per mm, giving a target of 1181 × 709.
            double pxPerMm = targetDpi / 25.4;
            int pxW = (int)Math.Round(el.WidthMm * pxPerMm);
            int pxH = (int)Math.Round(el.HeightMm * pxPerMm);
            // If the longer side exceeds MaxRenderPx, both sides shrink by the same factor: 24000
            // × 6000 has overshoot 2 and becomes 12000 × 3000.
            double overshoot = Math.Max(pxW, pxH) / (double)MaxRenderPx;
            if (overshoot > 1d)
            {
                pxW = (int)(pxW / overshoot);
                pxH = (int)(pxH / overshoot);
            }
            pxW = Math.Max(1, pxW);
            pxH = Math.Max(1, pxH);

            var effective = LabelRenderer.GetEffectivePixelSize(el);
            if (effective.HasValue)
            {
                var current = effective.Value;
                // The smaller of the two axis ratios decides. A current raster of 1000 × 700
                // against 1181 × 709 gives min(0.847, 0.987) = 0.847, inside 0.8–3, so it is kept.
                // Without an effective size, rendering always happens.
                double ratio = Math.Min((double)current.W / pxW, (double)current.H / pxH);
                if (ratio >= 0.8 && ratio <= 3d)
                {
                    return false;
                }
            }

            // A malformed base64 string throws here and ends in the catch, which returns false.
            var png = await RenderPageAtSizeAsync(Convert.FromBase64String(el.PdfData), el.PdfPageIndex, (uint)pxW, (uint)pxH);
            el.ImageData = Convert.ToBase64String(png);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Task.Run lets the awaits continue on pool threads, not on the caller's synchronization
    /// context, which the blocking GetResult holds. Elements are processed one after another, and
    /// any exception is swallowed.
    /// </summary>
    public static void EnsureRastersForPrint(LabelTemplate template, double targetDpi = ImportDpi)
    {
        try
        {
            // Takes a snapshot list of the PDF-backed elements so the background loop iterates a
            // fixed set.
            var pdfElements = template.Elements
                .OfType<ImageElement>()
                .Where(el => !string.IsNullOrEmpty(el.PdfData))
                .ToList();
            if (pdfElements.Count == 0)
            {
                return;
            }

            Task.Run(async () =>
            {
                foreach (var element in pdfElements)
                {
                    await EnsureRasterAsync(element, targetDpi);
                }
            }).GetAwaiter().GetResult();
        }
        catch
        {
        }
    }
}
