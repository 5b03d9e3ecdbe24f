/*
 * A drawn shape: rectangle (optionally rounded), ellipse, circle, arc, line, triangle, star,
 * polygon or arrow, with an optional fill and a stroke.
 */
namespace Bratedex.LabelStudio.Models;

/// <summary>A shape on a label.</summary>
public class ShapeElement : LabelElement
{
    public ShapeKind Kind
    {
        get => _kind;
        set => Set(ref _kind, value);
    }

    /// <summary>Hex fill colour; null leaves the shape unfilled.</summary>
    public string? FillColour
    {
        get => _fillColour;
        set => Set(ref _fillColour, value);
    }

    public string StrokeColour
    {
        get => _strokeColour;
        set => Set(ref _strokeColour, value ?? "#000000");
    }

    public double StrokeWidthMm
    {
        get => _strokeWidthMm;
        set => Set(ref _strokeWidthMm, value);
    }

    /// <summary>Corner radius of a rectangle.</summary>
    public double CornerRadiusMm
    {
        get => _cornerRadiusMm;
        set => Set(ref _cornerRadiusMm, value);
    }

    /// <summary>Sweep of an arc.</summary>
    public double ArcDegrees
    {
        get => _arcDegrees;
        set => Set(ref _arcDegrees, value);
    }

    /// <summary>Number of sides of a polygon (3 or more to draw).</summary>
    public int PolygonSides
    {
        get => _polygonSides;
        set => Set(ref _polygonSides, value);
    }

    private ShapeKind _kind;
    private string? _fillColour;
    private string _strokeColour = "#000000";
    private double _strokeWidthMm = 0.5, _cornerRadiusMm, _arcDegrees = 180;
    private int _polygonSides = 6;
}
