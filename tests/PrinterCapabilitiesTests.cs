/*
 * The printer picker: the items each edition lists, saved names under old spellings brought to the
 * current ones, and the spot-channel readout for a chosen printer.
 */
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

public class PrinterCapabilitiesTests
{
    [Fact]
    public void SelectorItems_ListsEpsonOnly_OrEveryPrinterPlusGeneric()
    {
        // With false, only the Epson models follow Auto-detect.
        Assert.Equal(["Auto-detect", "Epson CW-C4000e", "Epson CW-C6000Ae", "Epson CW-C6500Ae", "Epson CW-C8000e"],
            PrinterCapabilities.SelectorItems(false));

        var all = PrinterCapabilities.SelectorItems(true);
        // The 14 items are Auto-detect, the 12 entries of Range and the generic entry.
        Assert.Equal(14, all.Count);
        Assert.Equal("Auto-detect", all[0]);
        Assert.Equal(PrinterCapabilities.Range.Select(c => c.DisplayName), all.Skip(1).Take(12));
        Assert.Equal("Other (generic)", all[^1]);
    }

    [Fact]
    public void MigrateLegacyName_MapsOldSpellingsAndBareModels_AndKeepsOthers()
    {
        // A bare model gets the Epson prefix, and its suffix is changed to the current spelling,
        // Ae to e here.
        Assert.Equal("Epson CW-C4000e", PrinterCapabilities.MigrateLegacyName("CW-C4000Ae"));
        Assert.Equal("Epson CW-C6000Ae", PrinterCapabilities.MigrateLegacyName("Epson CW-C6000e"));
        Assert.Equal("Epson CW-C8000e", PrinterCapabilities.MigrateLegacyName("CW-C8000e"));
        // A name that is not an old spelling comes back unchanged.
        Assert.Equal("OKI 9541", PrinterCapabilities.MigrateLegacyName("OKI 9541"));
        // Only a migrated name is found in the table.
        Assert.Null(PrinterCapabilities.Find("CW-C6500e"));
        // Find does not accept the old spelling CW-C6500e itself, only its migrated name.
        Assert.NotNull(PrinterCapabilities.Find(PrinterCapabilities.MigrateLegacyName("CW-C6500e")));
    }

    [Fact]
    public void SpotHint_NamesWhiteAndClear_WhiteOnly_OrTheGenericText()
    {
        Assert.Equal("OKI 9541: White and Clear spot channels available", PrinterCapabilities.SpotHint("OKI 9541"));
        // The printer name is matched without regard to case, and the reply uses the display name.
        Assert.Equal("OKI Pro1050: White spot channel available", PrinterCapabilities.SpotHint("oki pro1050"));
        const string Generic = "Spot layers print on OKI 9541, 9542 and Pro1050";
        // An Epson printer and Auto-detect both get the generic text instead of a channel readout.
        Assert.Equal(Generic, PrinterCapabilities.SpotHint("Epson CW-C6500Ae"));
        Assert.Equal(Generic, PrinterCapabilities.SpotHint(PrinterCapabilities.AutoDetect));
    }
}
