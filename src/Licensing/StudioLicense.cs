/*
 * Holds the machine's licence: the key and the printer host last applied, stored as JSON under the
 * common application data folder, and the LicenseStatus worked out from them. A key is the signed
 * LicensePayload written as base64(JSON) "." base64(signature). Apply checks the signature with the
 * maker's public key, then the expiry and the printer binding, stores key and host, and replaces
 * Status on the one shared instance. The maker's public key is not in these sources, so no key
 * verifies here and the state never reaches Licensed.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Bratedex.LabelStudio.Licensing;

/// <summary>
/// Licensed, Trial and NotEnforced unlock the full feature set; the others say why no licence holds.
/// These sources set neither Trial nor NotEnforced.
/// </summary>
public enum LicenseState
{
    None,
    Invalid,
    Expired,
    WrongPrinter,
    Licensed,
    Trial,
    NotEnforced
}

/// <summary>The installed licence, shared by the whole process.</summary>
public sealed class StudioLicense
{
    /// <summary>
    /// The maker's public key (SubjectPublicKeyInfo, base64) that signs licences. It is not in these
    /// sources, so it is empty and every signature fails to verify.
    /// </summary>
    const string PublicKey = "";

    internal static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "QuateTo", "licence.json");

    /// <summary>What is written to the licence file.</summary>
    sealed class Stored
    {
        public string Key { get; set; } = "";
        public string PrinterHost { get; set; } = "";
    }

    /// <summary>Read from the licence file the first time the class is used.</summary>
    public static StudioLicense Current { get; } = Load();

    public LicenseStatus Status { get; private set; }
    public bool FullFeatures => Status.FullFeatures;
    public bool AllPrinterFeatures => Status.AllPrinterFeatures;

    /// <summary>The printer address stored with the key; empty when none was given.</summary>
    public string PrinterHost { get; private set; }

    StudioLicense(string key, string host)
    {
        PrinterHost = host;
        // No serial is read at start; the binding is checked when a serial is read and applied.
        Status = Evaluate(key, null);
    }

    /// <summary>A missing or unreadable file gives the state with no licence.</summary>
    internal static StudioLicense Load()
    {
        try
        {
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath)) is { } s)
                return new StudioLicense(s.Key ?? "", s.PrinterHost ?? "");
        }
        catch { /* unreadable licence file → no licence */ }
        return new StudioLicense("", "");
    }

    /// <summary>The printer's serial over SNMP, or null when it does not answer within three seconds.</summary>
    public async Task<string?> ReadSerialAsync(string host)
    {
        using CancellationTokenSource cts = new(TimeSpan.FromSeconds(3));
        return await new PrinterSerialReader().ReadAsync(host, cts.Token);
    }

    /// <summary>
    /// Checks the key against the serial read (null when none was read), stores key and host, and
    /// sets and returns the new Status, whose Message says why a key is refused.
    /// </summary>
    public LicenseStatus Apply(string key, string host, string? serialRead)
    {
        key = (key ?? "").Trim();
        PrinterHost = (host ?? "").Trim();
        Status = Evaluate(key, serialRead);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new Stored { Key = key, PrinterHost = PrinterHost }));
        }
        catch { /* not stored → asked for again at the next start */ }
        return Status;
    }

    static LicenseStatus Evaluate(string key, string? serialRead)
    {
        if (string.IsNullOrWhiteSpace(key))
            return Refused(LicenseState.None, "No licence key has been entered.");

        LicensePayload? payload;
        byte[] body, signature;
        try
        {
            var parts = key.Trim().Split('.');
            if (parts.Length != 2)
                return Refused(LicenseState.Invalid, "The text entered is not a licence key.");
            body = Convert.FromBase64String(parts[0]);
            signature = Convert.FromBase64String(parts[1]);
            payload = JsonSerializer.Deserialize<LicensePayload>(body);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return Refused(LicenseState.Invalid, "The text entered is not a licence key.");
        }
        if (payload is null)
            return Refused(LicenseState.Invalid, "The text entered is not a licence key.");
        if (!Verify(body, signature))
            return Refused(LicenseState.Invalid, "The licence key's signature does not verify; it was not issued for this product.");

        // A payload without an expiry date does not expire.
        DateTime? expires = payload.Expires == default ? null : payload.Expires.Date;
        int? daysRemaining = expires is { } e ? (e - DateTime.Today).Days : null;
        LicenseStatus Result(LicenseState state, string message) => new(state, message, expires, daysRemaining,
            payload.Customer, payload.PrinterSerial, payload.Edition);

        if (daysRemaining < 0)
            return Result(LicenseState.Expired, $"The licence expired on {expires:d MMMM yyyy}.");
        // Blank or "ANY" binds to no printer, and without a serial read the key is accepted now.
        bool bound = !string.IsNullOrWhiteSpace(payload.PrinterSerial)
                     && !payload.PrinterSerial.Trim().Equals("ANY", StringComparison.OrdinalIgnoreCase);
        if (bound && !string.IsNullOrWhiteSpace(serialRead)
                  && !payload.PrinterSerial.Trim().Equals(serialRead.Trim(), StringComparison.OrdinalIgnoreCase))
            return Result(LicenseState.WrongPrinter,
                $"The licence is for printer {payload.PrinterSerial.Trim()}, not this printer ({serialRead.Trim()}).");
        return Result(LicenseState.Licensed, expires is { } d
            ? $"Licensed to {payload.Customer} until {d:d MMMM yyyy}."
            : $"Licensed to {payload.Customer}.");
    }

    static LicenseStatus Refused(LicenseState state, string message) => new(state, message, null, null, "", "");

    /// <summary>ECDSA P-256 with SHA-256 over the payload bytes; false while the maker's key is absent.</summary>
    static bool Verify(byte[] body, byte[] signature)
    {
        if (PublicKey.Length == 0)
            return false;
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        return ecdsa.VerifyData(body, signature, HashAlgorithmName.SHA256);
    }
}
