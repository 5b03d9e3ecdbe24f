/*
 * Saving a design and opening it again: the .bratedex JSON names each element kind by its "$type"
 * and each enum by name, and must bring back every element kind, the media, the records, the
 * sheet, the colour rules and the counter.
 */
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

public class TemplateSerializerTests
{
    [Fact]
    public void SaveThenLoad_KeepsEveryElementKindAndTheDesignSettings()
    {
        // Each settings group is set away from its default (CounterStart 41, Selected false, Shape
        // Round, Columns 3), so a value lost on save or load shows up in the comparisons below.
        var template = new LabelTemplate
        {
            Name = "Shelf", Notes = "Two up", CounterStart = 41, CounterStep = 2, CounterPadding = 4,
            DataFilePath = "stock.xlsx", DataSheetName = "Sheet2",
            Media = new MediaDefinition { Description = "Round 50", WidthMm = 50, HeightMm = 50, Shape = MediaShape.Round },
            Records = new RecordTable { Columns = ["Sku"], Rows = [new RecordRow { Values = ["A1"], Selected = false }] },
            Sheet = new SheetLayout { Enabled = true, Columns = 3 },
            ValueStyles = [new ValueStyle { Column = "Sku", Options = [new ValueStyleOption { Value = "A1", FillColour = "#FF0000" }] }],
        };
        // One element of each of the five kinds, each with a non-default enum or field, so the
        // type list checked later proves each kind comes back as its own class, in insertion
        // order.
        template.Elements.Add(new TextElement { Name = "title", Binding = "Sku", Alignment = TextAlign.Center, CurveDegrees = 90 });
        template.Elements.Add(new BarcodeElement { Symbology = BarcodeSymbology.QRCode, Value = "{Sku}", Layer = LayerType.SpotWhite });
        template.Elements.Add(new ImageElement { ImageData = "AAAA", Fit = ImageFit.Fill, CropLeftPct = 10, TintColour = "#00FF00" });
        template.Elements.Add(new PlaceholderElement { Name = "photo", Kind = PlaceholderKind.Image });
        template.Elements.Add(new ShapeElement { Kind = ShapeKind.Star, FillColour = "#123456", ShowWhenColumn = "Sku", ShowWhenValues = "A1,B2" });

        // GetTempFileName creates the file, and the finally block deletes it even when an
        // assertion fails.
        var path = Path.GetTempFileName();
        try
        {
            TemplateSerializer.Save(template, path);
            var loaded = TemplateSerializer.Load(path);

            // The raw text is checked to pin the on-disk format: a "$type" name for each element
            // kind and enums written by name rather than by number.
            var saved = File.ReadAllText(path);
            foreach (var kind in new[] { "text", "barcode", "image", "placeholder", "shape" })
                Assert.Contains($"\"$type\": \"{kind}\"", saved);
            Assert.Contains("\"Shape\": \"Round\"", saved);
            // Comparing the JSON of the saved and loaded templates covers every serialized
            // property at once; the explicit checks after it name a few key values.
            Assert.Equal(TemplateSerializer.ToJson(template), TemplateSerializer.ToJson(loaded));
            Assert.Equal([typeof(TextElement), typeof(BarcodeElement), typeof(ImageElement), typeof(PlaceholderElement), typeof(ShapeElement)],
                         loaded.Elements.Select(e => e.GetType()));
            Assert.Equal(MediaShape.Round, loaded.Media.Shape);
            Assert.Equal(41, loaded.CounterStart);
            Assert.False(loaded.Records.Rows[0].Selected);
            Assert.Equal(3, loaded.Sheet.Columns);
            Assert.Equal("#FF0000", loaded.ValueStyles[0].Options[0].FillColour);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void FromJson_RefusesANewerSchemaAndANullDocument()
    {
        // The Replace relies on ToJson writing exactly this text for a new template, so the edited
        // document claims schema 2, one past what ToJson writes.
        var json = TemplateSerializer.ToJson(new LabelTemplate()).Replace("\"SchemaVersion\": 1", "\"SchemaVersion\": 2");
        Assert.Throws<InvalidDataException>(() => TemplateSerializer.FromJson(json));
        // The literal JSON null must be refused with the same exception type as a newer schema.
        Assert.Throws<InvalidDataException>(() => TemplateSerializer.FromJson("null"));
    }
}
