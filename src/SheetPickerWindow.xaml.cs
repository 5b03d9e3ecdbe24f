/*
 * Lists the given sheet names and selects the preselected name if it is listed, otherwise the
 * first name. OK and a double-click both close the dialog with a true result, but only when a
 * sheet is selected.
 */
namespace Bratedex.LabelStudio;

/// <summary>
/// Asks which sheet to use when a spreadsheet has more than one.
/// </summary>
public partial class SheetPickerWindow
{
    /// <summary>The sheet the user picked, or null if none is selected.</summary>
    public string? SelectedSheet => SheetList.SelectedItem as string;

    public SheetPickerWindow(IEnumerable<string> sheets, string? preselect = null)
    {
        InitializeComponent();
        foreach (var name in sheets) SheetList.Items.Add(name);

        if (SheetList.Items.Count > 0) SheetList.SelectedIndex = 0;
        if (preselect is not null)
        {
            var idx = SheetList.Items.IndexOf(preselect);
            // If the same name appears more than once, IndexOf selects its first occurrence.
            if (idx >= 0) SheetList.SelectedIndex = idx;
        }
        SheetList.Focus();
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // With an empty list nothing can be selected, so only Cancel closes the dialog.
        if (SelectedSheet is null) return;
        DialogResult = true;
    }
}
