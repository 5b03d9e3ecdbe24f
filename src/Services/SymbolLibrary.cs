/*
 * Builds the symbol palette as one flat list. It takes every GHS pictogram entry, then the fixed
 * handling marks, and turns each into a Symbol record with its category, code, name, summary and
 * pack URI. The category constants tag each record, pick the default placement size, and are
 * listed in display order by Categories.
 */
using Bratedex.LabelStudio.Models;

namespace Bratedex.LabelStudio.Services;

/// <summary>
/// The built-in symbol set: every GHS pictogram (artwork in <c>Assets/ghs/</c>)
/// plus a handful of general handling &amp; packaging marks in <c>Assets/symbols/</c>.
/// </summary>
public static class SymbolLibrary
{
    public const string GhsCategory = "GHS hazard pictograms";
    public const string HandlingCategory = "Handling & packaging";

    /// <summary>One entry per <c>Assets/symbols/*.png</c> — keep in sync with that folder.</summary>
    private static readonly (string File, string Name, string Summary)[] Handling =
    [
        ("fragile.png",                   "Fragile",               "Contents breakable — handle carefully"),
        ("this_way_up.png",               "This way up",           "Keep the package upright as arrowed"),
        ("keep_dry.png",                  "Keep dry",              "Protect from rain and moisture"),
        ("keep_away_from_sunlight.png",   "Keep out of sunlight",  "Protect from direct sunlight and heat"),
        ("handle_with_care.png",          "Handle with care",      "Lift and carry carefully"),
        ("do_not_stack.png",              "Do not stack",          "Nothing may be stacked on this package"),
        ("max_stack_weight.png",          "Stacking limit",        "Maximum stacking load — add the figure alongside"),
        ("do_not_use_hooks.png",          "Use no hooks",          "Do not handle with hooks"),
        ("temperature_range.png",         "Temperature limits",    "Store within the stated range — add figures alongside"),
        ("recyclable.png",                "Recyclable",            "Recyclable material mark"),
        ("biohazard_warning.png",         "General warning",       "Generic warning triangle"),
        ("electrical_warning.png",        "Electrical warning",    "Electrical hazard triangle"),
    ];

    public sealed record Symbol(string Category, string Code, string Name, string Summary, string Uri);

    public static IReadOnlyList<Symbol> All()
    {
        // GHS entries come first, in GhsPictograms.All order. When OfficialArtwork is false the
        // summary gets a warning suffix, so the notice appears wherever the summary is shown.
        var items = GhsPictograms.All
            .Select(p => new Symbol(GhsCategory, p.Code, p.Name,
                p.OfficialArtwork ? p.HazardSummary
                    : p.HazardSummary + "  —  PLACEHOLDER ARTWORK: not the official UN file; supply it before compliance use",
                GhsPictograms.PackUri(p)))
            .ToList();
        // Handling marks get an empty Code and are appended after the pictograms in array order.
        items.AddRange(Handling.Select(h => new Symbol(HandlingCategory, "", h.Name, h.Summary,
            "pack://application:,,,/Assets/symbols/" + h.File)));
        return items;
    }

    public static IReadOnlyList<string> Categories => [GhsCategory, HandlingCategory];

    /// <summary>Default placement size: 15 mm for GHS pictograms, 20 mm for handling marks.</summary>
    public static double DefaultSizeMm(Symbol s) => s.Category == GhsCategory ? 15 : 20;
}
