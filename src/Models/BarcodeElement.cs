/*
 * A barcode of one symbology whose value is literal or bound to a data column, with {Token}
 * placeholders expanded at merge time. Is2D is computed from the symbology and is not saved.
 */
using System.Text.Json.Serialization;

namespace Bratedex.LabelStudio.Models;

/// <summary>A barcode on a label.</summary>
public class BarcodeElement : LabelElement
{
    public BarcodeSymbology Symbology
    {
        get => _symbology;
        set
        {
            if (Set(ref _symbology, value)) Raise(nameof(Is2D));
        }
    }

    public string Value
    {
        get => _value;
        set => Set(ref _value, value ?? "");
    }

    /// <summary>The data column the value comes from; "" when unbound.</summary>
    public string Binding
    {
        get => _binding;
        set => Set(ref _binding, value ?? "");
    }

    /// <summary>Prints the value as text under a linear code.</summary>
    public bool ShowHumanReadable
    {
        get => _showHumanReadable;
        set => Set(ref _showHumanReadable, value);
    }

    public string Colour
    {
        get => _colour;
        set => Set(ref _colour, value ?? "#000000");
    }

    /// <summary>True for the square matrix codes, QR Code and Data Matrix.</summary>
    [JsonIgnore]
    public bool Is2D => Symbology is BarcodeSymbology.QRCode or BarcodeSymbology.DataMatrix;

    private BarcodeSymbology _symbology;
    private string _value = "123456789012", _binding = "", _colour = "#000000";
    private bool _showHumanReadable = true;
}
