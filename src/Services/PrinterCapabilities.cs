/*
 * Holds a fixed table of known label printers, giving each one's feed kind, maximum media width,
 * spot ink channels and sheet sizes, and answers questions about it for the UI. Find matches only
 * the full current display names. A name saved under an older spelling or without its vendor
 * prefix must go through MigrateLegacyName before lookup, or it comes back null and is handled as
 * a custom printer. SelectorItems builds the picker list from the table's order, and SpotHint
 * turns a printer's spot channels into a readout line.
 */
namespace Bratedex.LabelStudio.Services;

/// <summary>
/// What a target printer can do, keyed by the *printer* name (from the queue mapping) rather than the
/// Windows driver/paper name. A saved name outside the range is not found here and is treated as a
/// "custom" printer by the caller.
/// </summary>
public static class PrinterCapabilities
{
    /// How the printer takes stock: a continuous roll, or single sheets (cut / sticker / photo paper).
    public enum FeedKind
    {
        Roll,
        Sheet,
    }

    /// <param name="SpotChannels">
    /// The extra spot (overlay) ink/varnish channels the printer can lay down, in colour-code order.
    /// Empty = a CMYK-only printer.
    /// </param>
    public sealed record Capability(
        string DisplayName,
        string Vendor,
        FeedKind Feed,
        double MaxMediaWidthMm,
        Models.LayerType[] SpotChannels,
        string[] SheetSizes)
    {
        /// <summary>
        /// True for any non-empty channel list, so White (one channel) and WhiteClear (two) both
        /// count; SpotHint tells them apart by length.
        /// </summary>
        public bool HasSpot => SpotChannels.Length > 0;
    }

    /// <summary>
    /// Shared arrays that several Range entries point at, so one instance backs more than one
    /// Capability's SpotChannels or SheetSizes.
    /// </summary>
    private static readonly Models.LayerType[] None = [];
    private static readonly Models.LayerType[] White = [Models.LayerType.SpotWhite];
    private static readonly Models.LayerType[] WhiteClear = [Models.LayerType.SpotWhite, Models.LayerType.SpotClear];
    private static readonly string[] NoSheets = [];
    private static readonly string[] A4A5 = ["A4", "A5"];
    private static readonly string[] A4A5A3 = ["A4", "A5", "A3"];

    /// <summary>
    /// The order here is the order SelectorItems lists printers in, and Find returns the first
    /// entry whose name matches.
    /// </summary>
    public static readonly IReadOnlyList<Capability> Range =
    [
        // Historical spelling: CW-C4000Ae.
        new("Epson CW-C4000e", "Epson", FeedKind.Roll, 112.0, None, NoSheets),
        new("Epson CW-C6000Ae", "Epson", FeedKind.Roll, 112.0, None, NoSheets),
        new("Epson CW-C6500Ae", "Epson", FeedKind.Roll, 216.0, None, NoSheets),
        new("Epson CW-C8000e", "Epson", FeedKind.Roll, 112.0, None, NoSheets),
        new("Afinia L502", "Afinia", FeedKind.Roll, 216.0, None, NoSheets),
        new("Afinia L901", "Afinia", FeedKind.Roll, 224.0, None, NoSheets),
        new("OKI 9431", "OKI", FeedKind.Sheet, 297.0, None, A4A5A3),
        new("OKI 9541", "OKI", FeedKind.Sheet, 297.0, WhiteClear, A4A5A3),
        new("OKI 9542", "OKI", FeedKind.Sheet, 297.0, White, A4A5A3),
        new("OKI Pro1040", "OKI", FeedKind.Roll, 130.0, None, NoSheets),
        new("OKI Pro1050", "OKI", FeedKind.Roll, 130.0, White, NoSheets),
        new("OKI C650", "OKI", FeedKind.Sheet, 216.0, None, A4A5),
    ];

    /// Migrates saved names across the Epson spelling renames and to the full vendor-prefixed names.
    public static string MigrateLegacyName(string name) => name switch
    {
        "CW-C4000Ae" or "Epson CW-C4000Ae" => "Epson CW-C4000e",
        "CW-C6000e" or "Epson CW-C6000e" => "Epson CW-C6000Ae",
        "CW-C6500e" or "Epson CW-C6500e" => "Epson CW-C6500Ae",
        "CW-C8000Ae" or "Epson CW-C8000Ae" => "Epson CW-C8000e",
        "CW-C4000e" => "Epson CW-C4000e",
        "CW-C6000Ae" => "Epson CW-C6000Ae",
        "CW-C6500Ae" => "Epson CW-C6500Ae",
        "CW-C8000e" => "Epson CW-C8000e",
        _ => name,
    };

    /// null when the name isn't a known printer.
    public static Capability? Find(string displayName) =>
        Range.FirstOrDefault(c => string.Equals(c.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Neither sentinel is a Range entry, so Find returns null for both and SpotHint gives its
    /// generic text.
    /// </summary>
    public const string AutoDetect = "Auto-detect";
    public const string OtherGeneric = "Other (generic)";

    /// The printer-name picker's items. <paramref name="allPrinterFeatures"/> widens the range from
    /// the Epson printers to every printer in it, plus a generic entry.
    public static List<string> SelectorItems(bool allPrinterFeatures)
    {
        // The auto-detect entry always comes first, whichever flag is passed.
        List<string> items = [AutoDetect];
        // With the flag false, only entries whose Vendor equals the fixed vendor string are added:
        // 1 + 4 = 5 items from the current table. With it true, all 12 are added plus the generic
        // entry, giving 14.
        foreach (Capability c in Range)
            if (allPrinterFeatures || c.Vendor == "Epson")
                items.Add(c.DisplayName);
        if (allPrinterFeatures)
            items.Add(OtherGeneric);
        return items;
    }

    /// What a spot/spot-mask layer will print as on this printer — for the operator's readout.
    public static string SpotHint(string? targetPrinter)
    {
        // An unknown or empty name yields null here and drops through to the generic message.
        Capability? capability = Find(targetPrinter);
        // Exactly two channels reads as White and Clear; one channel (the White array) reads as
        // white only.
        if (capability != null && capability.HasSpot)
            return capability.SpotChannels.Length == 2
                ? $"{capability.DisplayName}: White and Clear spot channels available"
                : $"{capability.DisplayName}: White spot channel available";
        // Also returned for known printers with no spot channels, such as the CMYK-only roll
        // printers.
        return "Spot layers print on OKI 9541, 9542 and Pro1050";
    }
}
