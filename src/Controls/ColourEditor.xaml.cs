/*
 * Edits one colour as a #RRGGBB hex string, with a swatch that follows the typed text. Below it
 * sits the user's palette from AppSettings.MyColours: a click on a saved colour takes it, its
 * context menu removes it, and Save colour stores the current hex under a name asked for in a
 * prompt. The palette is redrawn on every MyColoursChanged while the control is loaded. The
 * eyedropper opens EyedropperOverlay over the window that opened the picker (else the one the
 * control sits in) and takes its PickedHex.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio.Controls;

/// <summary>A hex colour box with swatch, the user's saved colours and an eyedropper.</summary>
public partial class ColourEditor : UserControl
{
    /// <summary>The colour as typed, trimmed; setting it fills the box and the swatch.</summary>
    public string Hex
    {
        get => HexBox.Text.Trim();
        set => HexBox.Text = value;
    }

    public ColourEditor()
    {
        InitializeComponent();
        // MyColoursChanged is static, so the handler is detached on unload to let the control go.
        Loaded += (_, _) => { AppSettings.MyColoursChanged += MyColours_Changed; FillMyColours(); };
        Unloaded += (_, _) => AppSettings.MyColoursChanged -= MyColours_Changed;
    }

    /// <summary>The brush for a hex string, or null when the text is not a colour.</summary>
    static Brush? BrushOf(string hex)
    {
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
        catch { return null; }
    }

    void HexBox_TextChanged(object sender, TextChangedEventArgs e) => Swatch.Background = BrushOf(Hex);

    void MyColours_Changed(object? sender, EventArgs e) => FillMyColours();

    /// <summary>One small swatch button per saved colour, in the saved (name) order.</summary>
    void FillMyColours()
    {
        MyColoursPanel.Children.Clear();
        foreach (var c in AppSettings.Current.MyColours)
        {
            var button = new Button
            {
                Width = 24, Height = 24, Margin = new Thickness(0, 0, 4, 4),
                Background = BrushOf(c.Hex), ToolTip = $"{c.Name}  {c.Hex}",
            };
            button.Click += (_, _) => Hex = c.Hex;
            var remove = new MenuItem { Header = "Remove " + c.Name };
            remove.Click += (_, _) => AppSettings.RemoveMyColour(c.Name);
            button.ContextMenu = new ContextMenu { Items = { remove } };
            MyColoursPanel.Children.Add(button);
        }
    }

    void SaveColour_Click(object sender, RoutedEventArgs e)
    {
        var prompt = new PromptWindow([("Colour name", "")]) { Owner = Window.GetWindow(this), Title = "Save colour" };
        if (prompt.ShowDialog() == true && !string.IsNullOrWhiteSpace(prompt.Values[0]))
            AppSettings.SaveMyColour(prompt.Values[0].Trim(), Hex);
    }

    void Eyedropper_Click(object sender, RoutedEventArgs e)
    {
        // A picker opened from the designer covers the designer, whose label the artwork lookup knows.
        var window = Window.GetWindow(this);
        var overlay = new EyedropperOverlay(window.Owner ?? window);
        if (overlay.ShowDialog() == true && overlay.PickedHex is { } hex)
            Hex = hex;
    }
}
