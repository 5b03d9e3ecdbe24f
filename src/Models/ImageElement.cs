/*
 * A picture: a file on disk, embedded image bytes, or a page of an embedded PDF, fitted into its
 * box, cropped from each edge by a percentage, zoomed and panned when it fills the box, and
 * optionally tinted one colour. PlaceholderElement is an image slot that is filled at print time
 * (the front desk puts the visitor's photo into it).
 */
using System.Text.Json.Serialization;

namespace Bratedex.LabelStudio.Models;

/// <summary>An image on a label.</summary>
public class ImageElement : LabelElement
{
    /// <summary>Path of a linked image file; null when the image is embedded.</summary>
    public string? SourcePath
    {
        get => _sourcePath;
        set => Set(ref _sourcePath, value);
    }

    /// <summary>Embedded image, base64.</summary>
    public string? ImageData
    {
        get => _imageData;
        set => Set(ref _imageData, value);
    }

    /// <summary>Embedded PDF the image was rastered from, base64.</summary>
    public string? PdfData
    {
        get => _pdfData;
        set => Set(ref _pdfData, value);
    }

    public int PdfPageIndex
    {
        get => _pdfPageIndex;
        set => Set(ref _pdfPageIndex, value);
    }

    public ImageFit Fit
    {
        get => _fit;
        set => Set(ref _fit, value);
    }

    /// <summary>Percent of the source cut off the left edge.</summary>
    public double CropLeftPct
    {
        get => _cropLeftPct;
        set => Set(ref _cropLeftPct, value);
    }

    public double CropTopPct
    {
        get => _cropTopPct;
        set => Set(ref _cropTopPct, value);
    }

    public double CropRightPct
    {
        get => _cropRightPct;
        set => Set(ref _cropRightPct, value);
    }

    public double CropBottomPct
    {
        get => _cropBottomPct;
        set => Set(ref _cropBottomPct, value);
    }

    /// <summary>True when any edge is cropped.</summary>
    [JsonIgnore]
    public bool IsCropped => CropLeftPct > 0 || CropTopPct > 0 || CropRightPct > 0 || CropBottomPct > 0;

    /// <summary>Zoom of a filling image; 100 just covers the box.</summary>
    public double ZoomPct
    {
        get => _zoomPct;
        set => Set(ref _zoomPct, value);
    }

    /// <summary>Pan of a filling image within its overflow, −100 to 100.</summary>
    public double PanXPct
    {
        get => _panXPct;
        set => Set(ref _panXPct, value);
    }

    public double PanYPct
    {
        get => _panYPct;
        set => Set(ref _panYPct, value);
    }

    /// <summary>Hex colour the image is drawn in, through its alpha; null draws it as it is.</summary>
    public string? TintColour
    {
        get => _tintColour;
        set => Set(ref _tintColour, value);
    }

    /// <summary>Keeps the tint off without losing the colour.</summary>
    public bool TintLocked
    {
        get => _tintLocked;
        set => Set(ref _tintLocked, value);
    }

    private string? _sourcePath, _imageData, _pdfData, _tintColour;
    private int _pdfPageIndex;
    private ImageFit _fit;
    private double _cropLeftPct, _cropTopPct, _cropRightPct, _cropBottomPct;
    private double _zoomPct = 100, _panXPct, _panYPct;
    private bool _tintLocked;
}

/// <summary>An image slot filled at print time.</summary>
public class PlaceholderElement : ImageElement
{
    public PlaceholderKind Kind
    {
        get => _kind;
        set => Set(ref _kind, value);
    }

    private PlaceholderKind _kind;
}
