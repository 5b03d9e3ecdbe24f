/*
 * Shows a prompt with one text box; Value returns the trimmed text and OK closes the dialog with a
 * true result.
 */
using System.Windows;

namespace Bratedex.LabelStudio;

/// <summary>Tiny single-line text prompt.</summary>
public partial class TextPromptWindow : Window
{
    public string Value => Entry.Text.Trim();

    public TextPromptWindow(string prompt, string initial = "")
    {
        InitializeComponent();
        PromptText.Text = prompt;
        Entry.Text = initial;
        // Selects the initial text on load, so typing replaces it.
        Loaded += (_, _) => { Entry.SelectAll(); Entry.Focus(); };
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
