/*
 * The print history log: Append writes a header and quoted rows that ReadAll brings back, in any
 * culture, and rows from older builds or that fail to parse are read or skipped as the log's rules
 * say.
 */
using System.Globalization;
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

[Collection("AppData")]
public class PrintHistoryTests
{
    [Fact]
    public void Append_ThenReadAll_BringsBackEachJobWithItsSerial()
    {
        using var kept = new KeptFiles(PrintHistory.FilePath);
        var culture = CultureInfo.CurrentCulture;
        // The Thai culture counts years on the Buddhist calendar; the log keeps Gregorian dates.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try { PrintHistory.Append("Box \"A\", large", "OKI 9541", "Print", 12, "SN-0042"); }
        finally { CultureInfo.CurrentCulture = culture; }

        Assert.EndsWith("Date,Time,Label,Printer,Job type,Quantity,Printer S/N", File.ReadLines(PrintHistory.FilePath).First());
        Assert.Contains("\"Box \"\"A\"\", large\"", File.ReadAllText(PrintHistory.FilePath));
        var entry = Assert.Single(PrintHistory.ReadAll());
        Assert.Equal(("Box \"A\", large", "OKI 9541", "Print", 12, "SN-0042"),
            (entry.Label, entry.Printer, entry.JobType, entry.Quantity, entry.Serial));
        Assert.InRange(entry.When, DateTime.Now.AddMinutes(-1), DateTime.Now.AddSeconds(1));
    }

    [Fact]
    public void ReadAll_ReadsSixFieldRows_AndSkipsRowsThatFailToParse()
    {
        using var kept = new KeptFiles(PrintHistory.FilePath);
        Directory.CreateDirectory(KeptFiles.Folder);
        File.WriteAllLines(PrintHistory.FilePath,
        [
            "Date,Time,Label,Printer,Job type,Quantity",
            "2024-03-01,09:15:00,Old,OKI C650,Print,5",
            "01/03/2024,09:15:00,Bad date,OKI C650,Print,5",
            "2024-03-01,09:15:00,Bad qty,OKI C650,Print,five",
            "2024-03-01,09:15:00,Short,OKI C650",
            "",
            "2024-03-02,10:00:00,\"a,\"\"b\"\"\",P,Print,2,SN-1",
        ]);

        var entries = PrintHistory.ReadAll();

        Assert.Equal(2, entries.Count);
        Assert.Equal((new DateTime(2024, 3, 1, 9, 15, 0), "Old", ""), (entries[0].When, entries[0].Label, entries[0].Serial));
        Assert.Equal(("a,\"b\"", "SN-1"), (entries[1].Label, entries[1].Serial));
    }
}
