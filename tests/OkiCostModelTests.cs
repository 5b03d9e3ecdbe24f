/*
 * Cost per label on an OKI printer: the worked figures of OkiCostModel's comments for a 50 × 30 mm
 * label on the Plavi, with priced and unpriced consumables, then the rules for coverage, yields and
 * labels wider than the printer.
 */
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

public class OkiCostModelTests
{
    private static readonly Dictionary<string, double> Prices = new()
    {
        ["09006219"] = 100,   // cyan toner
        ["09006220"] = 100,   // magenta toner, no coverage below
        ["09006224"] = 200,   // cyan drum
        ["09006230"] = 80,    // waste box
    };

    [Fact]
    public void Compute_PricesEachConsumableInCatalogOrder_AndMarksUnpricedOnes()
    {
        var lines = OkiCostModel.Compute(OkiCostModel.Plavi, 50, 30, new Dictionary<string, double> { ["C"] = 0.2 },
            3, 3, id => Prices.GetValueOrDefault(id), _ => 0);

        Assert.Equal(OkiCostModel.Plavi.Consumables, lines.Select(l => l.Item));
        var cost = lines.ToDictionary(l => l.Item.Id, l => l.CostPerLabel);
        // 0.2 × 15 cm² / (42,000 × 31.185) × 100
        Assert.Equal(3.0 / 1_309_770 * 100, cost["09006219"], 12);
        Assert.Equal(0, cost["09006220"]);
        // 6 across × 30 along / 5 = 36 labels per page: 200 / (70,000 × 36)
        Assert.Equal(200.0 / 2_520_000, cost["09006224"], 12);
        Assert.Equal(80.0 / 40_000, cost["09006230"], 12);
        Assert.Equal(9, cost.Values.Count(c => c == -1));
    }

    [Fact]
    public void Compute_UsesAGivenYield_RoundsAreaUp_AndFitsAtLeastOneLabelPerRow()
    {
        double Cost(double w, double h, string id, double yield) => OkiCostModel.Compute(OkiCostModel.Plavi, w, h,
            new Dictionary<string, double> { ["C"] = 0.2 }, 3, 3, i => Prices.GetValueOrDefault(i), _ => yield)
            .Single(l => l.Item.Id == id).CostPerLabel;

        // A user's yield of 21,000 doubles the toner cost; 50.5 × 30 mm counts as 16 cm².
        Assert.Equal(2 * 3.0 / 1_309_770 * 100, Cost(50, 30, "09006219", 21_000), 12);
        Assert.Equal(0.2 * 16 / (42_000 * 31.185) * 100, Cost(50.5, 30, "09006219", -1), 12);
        // A 400 mm label still fits one per row: 1 × 30 / 5 = 6 labels per page.
        Assert.Equal(200.0 / (70_000 * 6), Cost(400, 30, "09006224", 0), 12);
    }
}
