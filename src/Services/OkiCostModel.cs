/*
 * Holds a fixed catalog of label printer models, each with its print geometry and a list of
 * consumables. It turns a label's size, gaps and per-channel colour coverage into a cost per label
 * for every consumable. Models are built once as static readonly records, several from shared
 * catalog helpers that splice optional fifth-station lines in with collection spreads. Compute
 * walks a model's consumables in catalog order, asks the caller's price and yield callbacks about
 * each Id, and picks a formula by Kind: toner by coverage and area, drum and page items by label
 * layout, anything else by price over yield.
 */
namespace Bratedex.LabelStudio.Services;

/// <summary>
/// Pure cost math for OKI engine labels: per-model consumable catalog (per-unit prices, differing
/// per-model yields) and label-geometry → page-fraction + toner-coverage → cost-per-label. No UI; the
/// cost estimate window lets the user pick a model and fill in the per-unit prices.
/// </summary>
public static class OkiCostModel
{
    public const double A4AreaCm2 = 623.7;   // 210 × 297 mm
    public const double A6AreaCm2 = 155.4;   // 148 × 105 mm

    /// <summary>A consumable line. Kinds: toner (yield = labels/unit), drum|page (yield = pages/unit),
    /// labels (waste box, yield = labels/unit). <c>Channel</c> maps a toner to its coverage key.</summary>
    public sealed record Consumable(string Id, string Name, string Kind, string Channel,
        double DefaultYield, string YieldUnit);

    /// <summary>One model's geometry + consumable catalog.</summary>
    public sealed record OkiModelDef(string Name, double UsableWidthMm, double PageDivisor,
        double TonerRefCm2, bool HasWhite, Consumable[] Consumables);

    /// <summary>
    /// CostPerLabel is −1 when the item had no positive price; otherwise it is the computed cost in
    /// whatever currency the price callback uses.
    /// </summary>
    public sealed record LineCost(Consumable Item, double CostPerLabel);

    // Pro 10xx shared shape: CMYK (+ optional white) toner/drum units + fuser + belt + waste.
    private static Consumable[] ProConsumables(bool white, double wasteYield) =>
    [
        new("PRO-TD-C", "Cyan toner/drum unit", "toner", "C", 8968, "labels"),
        new("PRO-TD-M", "Magenta toner/drum unit", "toner", "M", 8968, "labels"),
        new("PRO-TD-Y", "Yellow toner/drum unit", "toner", "Y", 8968, "labels"),
        new("PRO-TD-K", "Black toner/drum unit", "toner", "K", 8968, "labels"),
        ..white ? [new Consumable("PRO-TD-W", "White toner/drum unit", "toner", "W", 8968, "labels")] : Array.Empty<Consumable>(),
        new("PRO-FUSER", "Fuser unit", "page", "F", 150000, "pages"),
        new("PRO-BELT", "Transfer belt", "page", "B", 150000, "pages"),
        new("PRO-WASTE", "Waste toner box", "labels", "W2", wasteYield, "labels"),
    ];

    /// <summary>
    /// Plavi (Pro9542): 320 mm usable width, CMYK + white toners and image drums by part number,
    /// plus fuser, belt and waste box.
    /// </summary>
    public static readonly OkiModelDef Plavi = new(
        "Plavi (Pro9542)",
        UsableWidthMm: 320.0,
        PageDivisor: 5.000,
        TonerRefCm2: 31.185000000000002,
        HasWhite: true,
        Consumables:
        [
            new Consumable("09006219", "Cyan toner", "toner", "C", 42000, "labels"),
            new Consumable("09006220", "Magenta toner", "toner", "M", 42000, "labels"),
            new Consumable("09006221", "Yellow toner", "toner", "Y", 24000, "labels"),
            new Consumable("09006218", "Black toner", "toner", "K", 51000, "labels"),
            new Consumable("09006222", "White toner", "toner", "W", 15000, "labels"),
            new Consumable("09006224", "Cyan image drum", "drum", "C", 70000, "pages"),
            new Consumable("09006225", "Magenta image drum", "drum", "M", 70000, "pages"),
            new Consumable("09006226", "Yellow image drum", "drum", "Y", 70000, "pages"),
            new Consumable("09006223", "Black image drum", "drum", "K", 70000, "pages"),
            new Consumable("09006227", "White image drum", "drum", "W", 34500, "pages"),
            new Consumable("09006228", "Fuser unit", "page", "F", 150000, "pages"),
            new Consumable("09006229", "Transfer belt", "page", "B", 150000, "pages"),
            new Consumable("09006230", "Waste toner box", "labels", "W2", 40000, "labels"),
        ]);

    /// <summary>Pro 9xx shared catalog: CMYK toners, optional fifth-station toner (with its own EP
    /// cartridge), CMYK EP cartridges (drums), fuser, belt and waste box.</summary>
    private static Consumable[] Pro9Consumables(params Consumable[] fifthStation) =>
    [
        new Consumable("PRO9-T-C", "Cyan toner", "toner", "C", 42000, "labels"),
        new Consumable("PRO9-T-M", "Magenta toner", "toner", "M", 42000, "labels"),
        new Consumable("PRO9-T-Y", "Yellow toner", "toner", "Y", 42000, "labels"),
        new Consumable("PRO9-T-K", "Black toner", "toner", "K", 51000, "labels"),
        ..fifthStation,
        new Consumable("PRO9-EP-C", "Cyan EP cartridge (drum)", "drum", "C", 40000, "pages"),
        new Consumable("PRO9-EP-M", "Magenta EP cartridge (drum)", "drum", "M", 40000, "pages"),
        new Consumable("PRO9-EP-Y", "Yellow EP cartridge (drum)", "drum", "Y", 40000, "pages"),
        new Consumable("PRO9-EP-K", "Black EP cartridge (drum)", "drum", "K", 40000, "pages"),
        ..fifthStation.Length > 0 ? [new Consumable("PRO9-EP-W", "Fifth-station EP cartridge (drum)", "drum", "W", 20000, "pages")] : Array.Empty<Consumable>(),
        new Consumable("PRO9-FUSER", "Fuser unit", "page", "F", 150000, "pages"),
        new Consumable("PRO9-BELT", "Transfer belt", "page", "B", 150000, "pages"),
        new Consumable("PRO9-WASTE", "Waste toner box", "labels", "W2", 40000, "labels"),
    ];

    /// <summary>
    /// No fifth-station argument is passed, so Pro9Consumables adds neither a W toner nor the
    /// PRO9-EP-W drum, leaving four toners, four drums, fuser, belt and waste box.
    /// </summary>
    public static readonly OkiModelDef Pro9431 = new("Pro9431 (CMYK)", 320.0, 5.000, 31.185000000000002, false,
        Pro9Consumables());
    /// <summary>
    /// Passing a toner makes Pro9Consumables also add the PRO9-EP-W drum, and any non-empty
    /// argument adds exactly one such drum. Pro9542 reuses these Ids, including PRO9-T-W. Because
    /// priceOf and yieldOf see only the Id, both models get whatever the callbacks return for it.
    /// </summary>
    public static readonly OkiModelDef Pro9541White = new("Pro9541 + white", 320.0, 5.000, 31.185000000000002, true,
        Pro9Consumables(new Consumable("PRO9-T-W", "White toner", "toner", "W", 10000, "labels")));
    /// <summary>
    /// The clear toner sits on channel "W", so its cost follows the coverage entry keyed "W", the
    /// same key a white toner reads.
    /// </summary>
    public static readonly OkiModelDef Pro9541Clear = new("Pro9541 + clear", 320.0, 5.000, 31.185000000000002, true,
        Pro9Consumables(new Consumable("PRO9-T-CL", "Clear toner", "toner", "W", 20000, "labels")));
    // Pro 9542 (sheet-fed): Pro 9xx catalog with a 15,000-label white toner and its own yellow toner
    // part rated at 24,000 labels.
    public static readonly OkiModelDef Pro9542 = new("Pro9542 (sheet-fed)", 320.0,
        5.000, 31.185000000000002, HasWhite: true,
        Consumables: Pro9Consumables(new Consumable("PRO9-T-W", "White toner", "toner", "W", 15000, "labels"))
            .Select(c => c.Channel == "Y" && c.Kind == "toner" ? c with { Id = "PRO9542-T-Y", DefaultYield = 24000 } : c)
            .ToArray());

    /// <summary>
    /// This catalog has no "labels"-kind line, so Compute produces no separate waste box cost for
    /// this model. Belt and fuser are page-based with 60,000-page defaults.
    /// </summary>
    public static readonly OkiModelDef C650 = new(
        "C650 (A4, CMYK)",
        UsableWidthMm: 210.0,
        PageDivisor: 3.367003367003367,
        TonerRefCm2: 31.185000000000002,
        HasWhite: false,
        Consumables:
        [
            new Consumable("C650-T-C", "Cyan toner", "toner", "C", 6000, "labels"),
            new Consumable("C650-T-M", "Magenta toner", "toner", "M", 6000, "labels"),
            new Consumable("C650-T-Y", "Yellow toner", "toner", "Y", 6000, "labels"),
            new Consumable("C650-T-K", "Black toner (waste box included)", "toner", "K", 7000, "labels"),
            new Consumable("C650-D-C", "Cyan drum", "drum", "C", 50000, "pages"),
            new Consumable("C650-D-M", "Magenta drum", "drum", "M", 50000, "pages"),
            new Consumable("C650-D-Y", "Yellow drum", "drum", "Y", 50000, "pages"),
            new Consumable("C650-D-K", "Black drum", "drum", "K", 50000, "pages"),
            new Consumable("C650-BELT", "Transfer belt", "page", "B", 60000, "pages"),
            new Consumable("C650-FUSER", "Fuser unit", "page", "F", 60000, "pages"),
        ]);

    /// <summary>
    /// Geometry matches Pro1040; only the white flag differs, which adds the PRO-TD-W line after
    /// black. Toner and drum are one combined "toner" unit in this catalog, so there are no drum
    /// lines.
    /// </summary>
    public static readonly OkiModelDef Pro1050 = new("Pro1050", 126.0, 6.756756756756756, 31.080000000000002, true, ProConsumables(true, 25000));
    public static readonly OkiModelDef Pro1040 = new("Pro1040", 126.0, 6.756756756756756, 31.080000000000002, false, ProConsumables(false, 25000));

    /// <summary>
    /// Collects every model defined above; the field order here is the order anyone enumerating
    /// Models sees.
    /// </summary>
    public static readonly OkiModelDef[] Models = [Plavi, Pro9542, Pro9541White, Pro9541Clear, Pro9431, C650, Pro1050, Pro1040];

    /// <summary>
    /// Cost per label: labels per metre from label geometry and gaps, divided by the model's page divisor,
    /// give labels per page; toner cost scales with coverage × label area over yield × toner-ref area
    /// (no coverage ⇒ 0); drum/fuser/belt stay page-based; anything else (waste box) is price / yield.
    /// A yield ≤ 0 falls back to the default yield. Returns cost −1 for items with no price (caller shows
    /// "No price entered", never $0).
    /// </summary>
    public static List<LineCost> Compute(OkiModelDef model, double labelWMm, double labelHMm,
        IReadOnlyDictionary<string, double> coverage, double gapHMm, double gapVMm,
        Func<string, double> priceOf, Func<string, double> yieldOf)
    {
        // Area is rounded up to whole cm² before the toner formula: 50 × 30 mm gives 15 cm², while
        // 50.5 × 30 mm gives 15.15 and so 16.
        var areaCm2 = Math.Ceiling(labelWMm * labelHMm / 100.0);
        // Labels across the usable width use the label width rounded up to a whole mm plus a gap
        // clamped to ≥ 0, then floored. The result is at least 1 even when a label is wider than
        // the model. Plavi with a 50 mm label and 3 mm gap: 320 / 53 = 6.03 → 6.
        var perRow = Math.Max(1, (int)Math.Floor(model.UsableWidthMm / (Math.Ceiling(labelWMm) + Math.Max(0.0, gapHMm))));
        // Labels along one metre (1000 mm) use the same rounding and the same minimum of 1: a 30
        // mm label with a 3 mm gap gives 1000 / 33 = 30.3 → 30.
        var perCol = Math.Max(1, (int)Math.Floor(1000.0 / (Math.Ceiling(labelHMm) + Math.Max(0.0, gapVMm))));
        // The labels-per-metre count is an int product, then divided as a double by the model's
        // divisor. Continuing the example: 6 × 30 = 180, and 180 / 5.0 = 36.
        var labelsPerPage = perRow * perCol / model.PageDivisor;
        var lines = new List<LineCost>();
        foreach (var item in model.Consumables)
        {
            // A missing or non-positive price gives a −1 line instead of a cost. The item keeps
            // its catalog position, so the result always has one entry per consumable.
            var price = priceOf(item.Id);
            if (price <= 0)
            {
                lines.Add(new LineCost(item, -1));
                continue;
            }
            // The yield callback is consulted only for priced items. Zero or negative falls back
            // to the catalog default, which is positive for every item above, so the divisions
            // below never see a zero yield.
            var yieldv = yieldOf(item.Id);
            if (yieldv <= 0) yieldv = item.DefaultYield;

            // Toner example: coverage 0.2, 15 cm², yield 42,000, reference 31.185 and price 100
            // give 3 / 1,309,770 × 100 ≈ 0.000229 per label. A channel absent from coverage or at
            // 0 costs nothing. Drum example: price 200, yield 70,000 and 36 give 200 / 2,520,000 ≈
            // 0.0000794.
            double costPerLabel = item.Kind switch
            {
                "toner" => coverage.TryGetValue(item.Channel, out var cov) && cov > 0
                    ? cov * areaCm2 / (yieldv * model.TonerRefCm2) * price
                    : 0.0,
                "drum" or "page" => labelsPerPage > 0 ? price / (yieldv * labelsPerPage) : 0.0,
                _ => price / yieldv, // waste box: yield is labels/unit
            };
            lines.Add(new LineCost(item, costPerLabel));
        }
        // Lines come back in the model's catalog order, with priced and unpriced entries mixed.
        return lines;
    }
}
