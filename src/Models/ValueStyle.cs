/*
 * Maps values found in one named record column to optional fill, stroke and text colours. Clone
 * copies every option, so an edited copy leaves the original untouched.
 */
namespace Bratedex.LabelStudio.Models;

/// <summary>Colours chosen by the value found in one record column.</summary>
public class ValueStyle
{
    public string Column { get; set; } = "";

    public List<ValueStyleOption> Options { get; set; } = [];

    public ValueStyle Clone() => new()
    {
        Column = Column,
        Options = Options.ConvertAll(o => o.Clone()),
    };
}

/// <summary>The colours used when a column holds <see cref="Value"/>.</summary>
public class ValueStyleOption
{
    public string Value { get; set; } = "";
    public string? FillColour { get; set; }
    public string? StrokeColour { get; set; }
    public string? TextColour { get; set; }

    public ValueStyleOption Clone() => new()
    {
        Value = Value,
        FillColour = FillColour,
        StrokeColour = StrokeColour,
        TextColour = TextColour,
    };
}
