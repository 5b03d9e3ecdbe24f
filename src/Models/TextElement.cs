/*
 * A block of text: literal or bound to a data column, with {Token} placeholders expanded at merge
 * time, in one font, size, colour and alignment. AutoFit shrinks the text to its box and
 * CurveDegrees bends it along an arc.
 */
namespace Bratedex.LabelStudio.Models;

/// <summary>Text on a label.</summary>
public class TextElement : LabelElement
{
    public string Text
    {
        get => _text;
        set => Set(ref _text, value ?? "");
    }

    /// <summary>The data column the text comes from; "" when unbound.</summary>
    public string Binding
    {
        get => _binding;
        set => Set(ref _binding, value ?? "");
    }

    public string FontFamily
    {
        get => _fontFamily;
        set => Set(ref _fontFamily, value ?? "");
    }

    /// <summary>A named face of the family (e.g. "Condensed"); null for the regular face.</summary>
    public string? FontStyleName
    {
        get => _fontStyleName;
        set => Set(ref _fontStyleName, value);
    }

    public double FontSizePt
    {
        get => _fontSizePt;
        set => Set(ref _fontSizePt, value);
    }

    public bool Bold
    {
        get => _bold;
        set => Set(ref _bold, value);
    }

    public bool Italic
    {
        get => _italic;
        set => Set(ref _italic, value);
    }

    /// <summary>Hex colour, e.g. "#000000".</summary>
    public string Colour
    {
        get => _colour;
        set => Set(ref _colour, value ?? "#000000");
    }

    public TextAlign Alignment
    {
        get => _alignment;
        set => Set(ref _alignment, value);
    }

    /// <summary>Shrinks the font until the text fits its box.</summary>
    public bool AutoFit
    {
        get => _autoFit;
        set => Set(ref _autoFit, value);
    }

    /// <summary>Degrees of arc the text is bent along; 0 is straight.</summary>
    public double CurveDegrees
    {
        get => _curveDegrees;
        set => Set(ref _curveDegrees, value);
    }

    private string _text = "Text", _binding = "", _fontFamily = "Arial", _colour = "#000000";
    private string? _fontStyleName;
    private double _fontSizePt = 12, _curveDegrees;
    private bool _bold, _italic, _autoFit;
    private TextAlign _alignment;
}
