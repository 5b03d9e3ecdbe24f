/*
 * Draws barcode and QR previews as frozen WPF bitmaps using ZXing's pixel writer. Render maps the
 * symbology to a ZXing format, encodes the value at the box size and wraps the BGRA pixel buffer
 * in a BitmapSource. Any empty value or encoding exception becomes a null result plus an error
 * that ends with the Requirement text for that symbology.
 */
using System.Windows.Media.Imaging;
using Bratedex.LabelStudio.Models;
using ZXing;
using ZXing.Common;

namespace Bratedex.LabelStudio.Rendering;

/// <summary>
/// Renders barcodes and QR codes into WPF <see cref="BitmapSource"/> bitmaps via ZXing.Net.
/// ZXing handles symbology-specific encoding and check-digit validation; failures (bad check
/// digit, unsupported character set) are reported through the returned error so the designer
/// can show a placeholder instead of crashing the render.
/// </summary>
public static class BarcodeRenderer
{
    /// <summary>
    /// Renders the symbology for <paramref name="value"/> at the requested pixel size.
    /// Returns null and sets <paramref name="error"/> when the value is invalid for the symbology.
    /// </summary>
    public static BitmapSource? Render(BarcodeSymbology symbology, string value,
        int pixelWidth, int pixelHeight, out string? error)
    {
        error = null;
        // Empty values are reported without calling ZXing, and the hint says what the symbology
        // expects.
        if (string.IsNullOrEmpty(value))
        {
            error = "No value. " + Requirement(symbology);
            return null;
        }

        // ZXing's ITF writer takes an even count of digits and adds no check digit, so 13 digits
        // of ITF-14 get their GS1 check digit here: weights 3 and 1 alternate from the left.
        if (symbology == BarcodeSymbology.ITF14 && value.Length == 13 && value.All(char.IsAsciiDigit))
            value += (char)('0' + (10 - value.Select((ch, i) => (ch - '0') * (i % 2 == 0 ? 3 : 1)).Sum() % 10) % 10);

        try
        {
            var writer = new BarcodeWriterPixelData
            {
                Format = Map(symbology),
                Options = new EncodingOptions
                {
                    Width = Math.Max(16, pixelWidth),
                    Height = Math.Max(16, pixelHeight),
                    Margin = 0,         // caller controls quiet zones via the element box
                    PureBarcode = true,
                },
            };
            var pixels = writer.Write(value);
            // At 96 dpi one bitmap pixel equals one WPF device-independent unit; the stride is 4
            // bytes per BGRA pixel.
            var bmp = BitmapSource.Create(pixels.Width, pixels.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, pixels.Pixels, pixels.Width * 4);
            // Freezing makes the bitmap immutable, so it can be shared across threads and cached
            // by WPF.
            bmp.Freeze();
            return bmp;
        }
        catch (Exception ex)
        {
            // Every ZXing failure is caught, so a bad value yields a message and never an
            // exception to the caller.
            error = ex.Message + ". " + Requirement(symbology);
            return null;
        }
    }

    /// <summary>Short human-readable description of what a symbology accepts.</summary>
    public static string Requirement(BarcodeSymbology s) => s switch
    {
        BarcodeSymbology.Code128 => "Code 128 accepts any text",
        BarcodeSymbology.Code39 => "Code 39 accepts A-Z, 0-9, space and - . $ / + %",
        BarcodeSymbology.EAN13 => "EAN-13 needs 12 digits (check digit added automatically) or 13 with a valid check digit",
        BarcodeSymbology.EAN8 => "EAN-8 needs 7 digits (check digit added automatically) or 8 with a valid check digit",
        BarcodeSymbology.UPCA => "UPC-A needs 11 digits (check digit added automatically) or 12 with a valid check digit",
        BarcodeSymbology.ITF14 => "ITF-14 needs 13 digits (check digit added automatically) or 14 with a valid check digit",
        BarcodeSymbology.QRCode => "QR Code accepts any text",
        BarcodeSymbology.DataMatrix => "Data Matrix accepts any text",
        BarcodeSymbology.PDF417 => "PDF417 accepts any text",
        _ => "Check the value against the selected symbology",
    };

    /// <summary>
    /// Unknown symbologies fall back to Code 128; ITF14 uses ZXing's general ITF format, with its
    /// check digit added in Render.
    /// </summary>
    static BarcodeFormat Map(BarcodeSymbology s) => s switch
    {
        BarcodeSymbology.Code128 => BarcodeFormat.CODE_128,
        BarcodeSymbology.Code39 => BarcodeFormat.CODE_39,
        BarcodeSymbology.EAN13 => BarcodeFormat.EAN_13,
        BarcodeSymbology.EAN8 => BarcodeFormat.EAN_8,
        BarcodeSymbology.UPCA => BarcodeFormat.UPC_A,
        BarcodeSymbology.ITF14 => BarcodeFormat.ITF,
        BarcodeSymbology.QRCode => BarcodeFormat.QR_CODE,
        BarcodeSymbology.DataMatrix => BarcodeFormat.DATA_MATRIX,
        BarcodeSymbology.PDF417 => BarcodeFormat.PDF_417,
        _ => BarcodeFormat.CODE_128,
    };
}
