/*
 * Converts between millimetres, points and WPF's device-independent units (1/96 inch). The model
 * keeps sizes in mm and font sizes in points; drawing happens in DIUs.
 */
namespace Bratedex.LabelStudio.Rendering;

/// <summary>Unit conversions for drawing.</summary>
public static class Units
{
    public static double MmToDiu(double mm) => mm * 96.0 / 25.4;

    public static double DiuToMm(double diu) => diu * 25.4 / 96.0;

    public static double PtToDiu(double pt) => pt * 96.0 / 72.0;
}
