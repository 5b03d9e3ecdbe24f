/*
 * Lists the installed font families by name and turns a saved family name back into a WPF font
 * family. A blank name, or one not installed on this machine, falls back to a default family so a
 * label from another computer still draws.
 */
using System.Windows.Media;

namespace Bratedex.LabelStudio.Services;

/// <summary>Font families for the designer and the renderer.</summary>
public static class FontService
{
    private const string DefaultFamily = "Arial";

    /// <summary>The installed family names, sorted; read anew on each call so new fonts show.</summary>
    public static string[] AllFamilyNames() =>
        Fonts.SystemFontFamilies.Select(f => f.Source).Distinct().Order(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>The installed family of that name, else the default family.</summary>
    public static FontFamily Resolve(string name)
    {
        var installed = string.IsNullOrWhiteSpace(name) ? null
            : Fonts.SystemFontFamilies.FirstOrDefault(f => string.Equals(f.Source, name, StringComparison.OrdinalIgnoreCase));
        return installed ?? new FontFamily(DefaultFamily);
    }
}
