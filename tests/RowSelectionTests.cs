/*
 * Choosing rows to print: the print dialog's row text ("7", "1-25", "3,17,42-50") becomes sorted,
 * unique zero-based indices, the refused forms throw, and Range gives a from-to window.
 */
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

public class RowSelectionTests
{
    [Fact]
    public void ParseSpec_TurnsRowTextIntoZeroBasedIndices()
    {
        Assert.Equal([6], RowSelection.ParseSpec("7", 60));
        Assert.Equal(Enumerable.Range(0, 25), RowSelection.ParseSpec("1-25", 60));
        Assert.Equal([2, 16, 41, 42, 43, 44, 45, 46, 47, 48, 49], RowSelection.ParseSpec("3,17,42-50", 60));
        // Duplicates and overlaps print once, in ascending order, and spaces are allowed.
        Assert.Equal([0, 1, 2, 4], RowSelection.ParseSpec(" 5 , 1-3,3, 2 - 3", 60));
    }

    [Theory]
    [InlineData("", 60)]
    [InlineData("7", 0)]
    [InlineData("1,,2", 60)]
    [InlineData("0", 60)]
    [InlineData("61", 60)]
    [InlineData("x", 60)]
    [InlineData("5-2", 60)]
    [InlineData("-3", 60)]
    [InlineData("0-4", 60)]
    [InlineData("50-61", 60)]
    public void ParseSpec_RefusesEmptyOutOfRangeAndMalformedEntries(string spec, int rowCount)
    {
        Assert.Throws<ArgumentException>(() => RowSelection.ParseSpec(spec, rowCount));
    }

    [Fact]
    public void Range_GivesTheWindowAsIs_AndNothingWhenInverted()
    {
        Assert.Equal([3, 4, 5], RowSelection.Range(3, 5));
        Assert.Empty(RowSelection.Range(5, 3));
    }
}
