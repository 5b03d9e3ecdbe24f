/*
 * Ink profiles for the cost estimate. InkProfiles holds one row per Epson ColorWorks model:
 * consumption per channel at full fill (ml/m²), the cartridge volume, the GCR and the tone-map
 * gamma. AfiniaProfiles holds the L502 rows, one per media, and the L901 Plus rows, which follow
 * Afinia's formula of 12.8 mL/m² per channel times a media modifier with 250 mL cartridges.
 * Figures the estimate window does not state are round estimates and are marked so; a gamma of
 * 1.0 applies no tone map.
 */
namespace Bratedex.LabelStudio.Services;

/// <summary>Epson ink profiles, listed in the cost estimate's profile box.</summary>
public static class InkProfiles
{
    public sealed record Profile(string Name, double CMl, double MMl, double YMl, double KMl, double YieldMl, double Gcr, double Gamma);

    // Round estimates: 4 ml/m² is the window's own default consumption, 0.9 its default GCR; the
    // cartridge volumes are the nominal sizes, to be checked against the cartridge box.
    public static IReadOnlyList<Profile> All { get; } =
    [
        new("Epson CW-C4000e",  4, 4, 4, 4,  50, 0.9, 1.0),
        new("Epson CW-C6000Ae", 4, 4, 4, 4,  80, 0.9, 1.0),
        new("Epson CW-C6500Ae", 4, 4, 4, 4,  80, 0.9, 1.0),
        new("Epson CW-C8000e",  4, 4, 4, 4, 180, 0.9, 1.0),
    ];
}

/// <summary>Afinia ink profiles: L502 per media, L901 Plus per media modifier.</summary>
public static class AfiniaProfiles
{
    /// <summary>CartridgeMl 0 means the profile states no cartridge size, so the user's yields stay.</summary>
    public sealed record Profile(string Name, double CMlPerM2, double MMlPerM2, double YMlPerM2, double KMlPerM2,
        double Gcr, double Gamma, double CartridgeMl);

    // Round estimates per media (the channels differ by several times between media); no
    // cartridge size. Index 1 is the starting profile for a press with no figures yet.
    public static IReadOnlyList<Profile> L502 { get; } =
    [
        new("L502 — gloss paper", 3, 3, 3, 3, 0.9, 1.0, 0),
        new("L502 — matte paper", 6, 6, 6, 6, 0.9, 1.0, 0),
        new("L502 — film (BOPP)", 2, 2, 2, 2, 0.9, 1.0, 0),
    ];

    // Afinia's formula: 12.8 mL/m² per channel times the media modifier (the modifiers are round
    // estimates), 250 mL cartridges.
    public static IReadOnlyList<Profile> L901 { get; } =
    [
        new("L901 Plus — paper (×1.0)", 12.8, 12.8, 12.8, 12.8, 0.9, 1.0, 250),
        new("L901 Plus — film (×0.8)", 10.24, 10.24, 10.24, 10.24, 0.9, 1.0, 250),
    ];

    /// <summary>The L502 or L901 profile of that name; null for Custom or an unknown name.</summary>
    public static Profile? Find(string? name) => L502.Concat(L901).FirstOrDefault(p => p.Name == name);
}
