/*
 * Merging a data row into a label: bindings and {Column} tokens from a CSV that DataSource loads,
 * the padded counter, ForCut stepping through a run, and FromRow over the records in a label.
 */
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

public class MergeContextTests
{
    [Fact]
    public void Resolve_MergesACsvRowBindingTokensAndPaddedCounter()
    {
        // The Guid in the name gives each run its own temporary CSV, and the finally block deletes
        // it even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), $"merge-{Guid.NewGuid():N}.csv");
        File.WriteAllText(path, "Name,Price\nTea,2.50\nCoffee,3.10\n");
        try
        {
            // Row 0 of this CSV is Tea, 2.50. CounterPadding 4 pads the counter with leading zeros
            // to four digits.
            var ctx = new MergeContext { Data = DataSource.Load(path), RowIndex = 0, Counter = 7, CounterPadding = 4 };

            // A non-empty binding name returns that column's value, and the second argument is not
            // used.
            Assert.Equal("Tea", ctx.Resolve("Name", "ignored"));
            Assert.Equal("Tea costs 2.50, no. 0007", ctx.Resolve("", "{Name} costs {Price}, no. {Counter}"));
            // {Counter+2} adds to the counter before padding: 7 + 2 gives 0009. An unknown token
            // stays in the output as written.
            Assert.Equal("0009 {Missing}", ctx.Resolve("", "{Counter+2} {Missing}"));

            // ForCut(1) moves one row and one count on, to Coffee and 8. The lowercase {name}
            // still finds the Name column.
            var second = ctx.ForCut(1);
            Assert.Equal("Coffee 0008", second.Resolve("", "{name} {Counter}"));
            // ForCut(0) hands back the same instance rather than a new context.
            Assert.Same(ctx, ctx.ForCut(0));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Resolve_WithSampleFallback_HumanisesUnknownNames()
    {
        var ctx = new MergeContext { SampleFallback = true };
        // With no data, an unknown name is split at the case change: ProductName becomes Product
        // Name. In the next line, batch_code becomes Batch code.
        Assert.Equal("Product Name", ctx.Resolve("ProductName", ""));
        Assert.Equal("Lot no: Batch code", ctx.Resolve("", "Lot no: {batch_code}"));
    }

    [Fact]
    public void FromRow_ReadsTheLabelsRecordsWithTheGivenCounter()
    {
        var table = new RecordTable { Columns = ["Guest"], Rows = [new RecordRow { Values = ["Ada"] }, new RecordRow { Values = ["Grace"] }] };

        // Row 1 selects Grace, and counterOverride sets the counter to 12 for this context.
        var ctx = MergeContext.FromRow(table, 1, counterOverride: 12);

        Assert.Equal("Grace #12", ctx.Resolve("", "{Guest} #{Counter}"));
    }

    [Fact]
    public void UsesCounter_FindsTheTokenInTextOrBarcode()
    {
        var template = new LabelTemplate();
        template.Elements.Add(new TextElement { Text = "plain" });
        Assert.False(MergeContext.UsesCounter(template));
        // The lowercase counter+1 inside a barcode value is enough for the template to count as
        // using the counter.
        template.Elements.Add(new BarcodeElement { Value = "X{counter+1}" });
        Assert.True(MergeContext.UsesCounter(template));
    }
}
