/*
 * The members every element on a label shares: its name, its box and rotation in mm and degrees,
 * opacity, visibility, the ink layer it prints in, and the data rules that colour it or show it.
 * The concrete kinds are declared here for the JSON, which stores each element with a "$type"
 * discriminator so a saved label loads back with the same kinds.
 */
using System.Text.Json.Serialization;

namespace Bratedex.LabelStudio.Models;

/// <summary>
/// Base of every element placed on a label.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(TextElement), "text")]
[JsonDerivedType(typeof(BarcodeElement), "barcode")]
[JsonDerivedType(typeof(ImageElement), "image")]
[JsonDerivedType(typeof(PlaceholderElement), "placeholder")]
[JsonDerivedType(typeof(ShapeElement), "shape")]
public abstract class LabelElement : ObservableObject
{
    public string Name
    {
        get => _name;
        set => Set(ref _name, value ?? "");
    }

    /// <summary>Left edge from the label's left edge, in mm.</summary>
    public double XMm
    {
        get => _xMm;
        set => Set(ref _xMm, value);
    }

    /// <summary>Top edge from the label's top edge, in mm.</summary>
    public double YMm
    {
        get => _yMm;
        set => Set(ref _yMm, value);
    }

    public double WidthMm
    {
        get => _widthMm;
        set => Set(ref _widthMm, value);
    }

    public double HeightMm
    {
        get => _heightMm;
        set => Set(ref _heightMm, value);
    }

    /// <summary>Clockwise rotation about the box centre, in degrees.</summary>
    public double RotationDeg
    {
        get => _rotationDeg;
        set => Set(ref _rotationDeg, value);
    }

    /// <summary>100 is opaque.</summary>
    public double OpacityPct
    {
        get => _opacityPct;
        set => Set(ref _opacityPct, value);
    }

    public bool Hidden
    {
        get => _hidden;
        set => Set(ref _hidden, value);
    }

    public LayerType Layer
    {
        get => _layer;
        set => Set(ref _layer, value);
    }

    /// <summary>The record column whose value picks this element's colours through the colour rules.</summary>
    public string? ColourByColumn
    {
        get => _colourByColumn;
        set => Set(ref _colourByColumn, value);
    }

    /// <summary>The record column that decides whether the element prints; null prints it always.</summary>
    public string? ShowWhenColumn
    {
        get => _showWhenColumn;
        set => Set(ref _showWhenColumn, value);
    }

    /// <summary>Comma-separated values of <see cref="ShowWhenColumn"/> for which the element prints.</summary>
    public string? ShowWhenValues
    {
        get => _showWhenValues;
        set => Set(ref _showWhenValues, value);
    }

    private string _name = "";
    private double _xMm, _yMm, _widthMm = 40, _heightMm = 10, _rotationDeg;
    private double _opacityPct = 100;
    private bool _hidden;
    private LayerType _layer;
    private string? _colourByColumn, _showWhenColumn, _showWhenValues;
}
