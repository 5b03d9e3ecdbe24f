/*
 * Asks for a spreadsheet web address, prefilling the current link only when it already passes
 * DataSource.IsUrl, so a local file path leaves the box empty.
 */
using System.Windows;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio;

/// <summary>Prompts for the web address of a live spreadsheet to link a label to.
/// Only an address is accepted — the desktop app reads spreadsheet files, it does not
/// sign in to Google or Microsoft 365 on anyone's behalf.</summary>
public partial class UrlPromptWindow : Window
{
    public string Url { get; private set; } = "";

    public UrlPromptWindow(string currentUrl)
    {
        InitializeComponent();
        if (DataSource.IsUrl(currentUrl)) UrlBox.Text = currentUrl;
        UrlBox.Focus();
        UrlBox.SelectAll();
    }

    private void Load_Click(object sender, RoutedEventArgs e)
    {
        string u = (UrlBox.Text ?? "").Trim();
        // An invalid entry keeps the dialog open with a hint; Url is set only once the trimmed
        // text passes.
        if (!DataSource.IsUrl(u))
        {
            MessageBox.Show(this,
                "Enter a full web address starting with https:// (or http://).",
                "Load data", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Url = u;
        DialogResult = true;
    }
}
