/*
 * Turns what a licence says into feature switches. LicensePayload carries the JSON fields,
 * LicenseStatus pairs a state with the payload's details, and Editions interprets the edition
 * text. Full features depend only on the state, while printer features and internal tools depend
 * on the edition string, compared without regard to case.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bratedex.LabelStudio.Licensing;

/// <summary>Editions carried by the licence payload. A missing edition is Standard.</summary>
public static class Editions
{
    public const string Standard = "Standard";
    public const string ColorWorks = "ColorWorks";
    public const string Site = "Site";

    /// <summary>
    /// Blank, Standard and Site, after trimming and in any case, are unrestricted, as is any
    /// edition containing "internal". ColorWorks and any edition not recognised here are
    /// restricted.
    /// </summary>
    public static bool IsRestricted(string? edition)
        => !string.IsNullOrWhiteSpace(edition)
           && !edition.Trim().Equals(Standard, StringComparison.OrdinalIgnoreCase)
           && !edition.Trim().Equals(Site, StringComparison.OrdinalIgnoreCase)
           && !edition.Contains("internal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank edition gives Standard. ColorWorks in any case gives its canonical spelling, and any
    /// other edition comes back trimmed but otherwise unchanged.
    /// </summary>
    public static string DisplayName(string? edition)
        => string.IsNullOrWhiteSpace(edition)
            ? Standard
            : edition.Trim().Equals(ColorWorks, StringComparison.OrdinalIgnoreCase) ? ColorWorks : edition.Trim();
}

/// <summary>What the signed licence said.</summary>
public sealed record LicenseStatus(
    LicenseState State,
    string Message,
    DateTime? Expires,
    int? DaysRemaining,
    string Customer,
    string PrinterSerial,
    string? Edition = null)
{
    /// <summary>True when the full feature set is unlocked.</summary>
    public bool FullFeatures => State is LicenseState.Licensed or LicenseState.Trial or LicenseState.NotEnforced;

    /// <summary>True when the edition is not restricted.</summary>
    public bool AllPrinterFeatures => !Editions.IsRestricted(Edition);

    /// <summary>True when the edition is an internal one.</summary>
    public bool InternalTools => Edition?.Contains("internal", StringComparison.OrdinalIgnoreCase) == true;
}

/// <summary>The signed body of a licence. Field names are the tooling's contract.</summary>
public sealed class LicensePayload
{
    [JsonPropertyName("customer")]      public string  Customer      { get; set; } = "";
    [JsonPropertyName("printerSerial")] public string  PrinterSerial { get; set; } = "";
    [JsonPropertyName("issued")]        public DateTime Issued       { get; set; }
    [JsonPropertyName("expires")]       public DateTime Expires      { get; set; }
    /// <summary>
    /// When the JSON has no edition field, the default Standard stays, which counts as an
    /// unrestricted edition.
    /// </summary>
    [JsonPropertyName("edition")]       public string  Edition      { get; set; } = Editions.Standard;
    [JsonPropertyName("id")]            public string  Id            { get; set; } = "";
}
