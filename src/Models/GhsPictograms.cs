/*
 * The nine GHS hazard pictograms in code order, each with its code, public name and a one-line
 * summary of the hazards it marks, and the pack URI of its artwork in Assets/ghs/ (named by code).
 * The shipped artwork is a blank placeholder, not the official UN file, so OfficialArtwork is
 * false for every entry.
 */
namespace Bratedex.LabelStudio.Models;

/// <summary>The GHS hazard pictograms GHS01 to GHS09.</summary>
public static class GhsPictograms
{
    public sealed record Pictogram(string Code, string Name, string HazardSummary, bool OfficialArtwork);

    public static IReadOnlyList<Pictogram> All { get; } =
    [
        new("GHS01", "Exploding bomb",       "Explosives, self-reactive substances, organic peroxides", false),
        new("GHS02", "Flame",                "Flammable gases, liquids and solids, pyrophorics, self-heating substances", false),
        new("GHS03", "Flame over circle",    "Oxidising gases, liquids and solids", false),
        new("GHS04", "Gas cylinder",         "Gases under pressure", false),
        new("GHS05", "Corrosion",            "Corrosive to metals, skin corrosion, serious eye damage", false),
        new("GHS06", "Skull and crossbones", "Acute toxicity (fatal or toxic)", false),
        new("GHS07", "Exclamation mark",     "Irritant, skin sensitiser, acute toxicity (harmful), narcotic effects", false),
        new("GHS08", "Health hazard",        "Carcinogen, mutagen, reproductive toxicity, respiratory sensitiser, organ toxicity", false),
        new("GHS09", "Environment",          "Hazardous to the aquatic environment", false),
    ];

    /// <summary>The artwork's pack URI, e.g. <c>pack://application:,,,/Assets/ghs/GHS01.png</c>.</summary>
    public static string PackUri(Pictogram p) => "pack://application:,,,/Assets/ghs/" + p.Code + ".png";
}
