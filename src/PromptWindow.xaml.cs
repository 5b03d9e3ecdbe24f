/*
 * Shows one captioned text box per given field, prefilled with its current value, and after OK the
 * caller reads the edited texts back in field order.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bratedex.LabelStudio;

/// <summary>
/// A small fill-in-the-blanks dialog: one row per named field, prefilled with
/// its current value; the caption names each one.
/// </summary>
public partial class PromptWindow : Window
{
    /// <summary>The edited values, in the same order the fields were given.</summary>
    public IReadOnlyList<string> Values => _boxes.Select(b => b.Text).ToList();

    private readonly List<TextBox> _boxes = new();

    public PromptWindow(IReadOnlyList<(string Name, string Value)> fields)
    {
        InitializeComponent();

        foreach (var (name, value) in fields)
        {
            FieldsPanel.Children.Add(new TextBlock
            {
                Text = name, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 2),
            });
            var box = new TextBox { Text = value, Padding = new Thickness(4, 3, 4, 3) };
            _boxes.Add(box);
            FieldsPanel.Children.Add(box);
        }

        Loaded += (_, _) =>
        {
            // Focusing and selecting all of the first box lets typing replace its value at once;
            // with no fields nothing is focused.
            if (_boxes.Count > 0) { _boxes[0].Focus(); _boxes[0].SelectAll(); }
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
