/*
 * Shows a modal colour editor seeded with the given hex, or a fixed default when blank; OK returns
 * the edited hex, Clear returns an empty string.
 */
using System.Windows;
namespace Bratedex.LabelStudio;

public partial class ColourPickerWindow : Window
{
    public string? SelectedHex { get; private set; }

    public ColourPickerWindow(string initial)
    {
        InitializeComponent();
        Editor.Hex = string.IsNullOrWhiteSpace(initial) ? "#0D4FA0" : initial;
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        SelectedHex = Editor.Hex;
        DialogResult = true;
    }

    void Clear_Click(object sender, RoutedEventArgs e)
    {
        // An empty string, not null, still counts as a chosen result; callers treat null as
        // "cancelled" and keep the old colour, while an empty string clears it.
        SelectedHex = "";
        DialogResult = true;
    }
}
