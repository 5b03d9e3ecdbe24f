/*
 * Edits a sheet layout for the template through text boxes, redrawing a page-count and fit summary
 * after every change, and writes it to the template only when OK is confirmed. The constructor
 * fills the preset list and the boxes from template.Sheet while _loading is set, so the events
 * those assignments raise do nothing. Current() parses the boxes into a fresh layout, which both
 * Recalculate and Ok_Click use. Picking a preset rewrites the boxes, and their TextChanged events
 * then rerun Recalculate.
 */
using System.Windows;
using System.Windows.Controls;
using Bratedex.LabelStudio.Models;

namespace Bratedex.LabelStudio;

/// <summary>
/// Configures how labels are laid out on the printed page (the die-cut layout the label stock
/// comes in — several labels per sheet with a margin and a pitch): page size, margins, pitch,
/// columns and rows. The layout is saved into the template when the dialog is confirmed.
/// </summary>
public partial class SheetLayoutWindow
{
    /// <summary>
    /// Stays true until the constructor has filled every control, because setting SelectedIndex and
    /// the box texts raises Preset_Changed and Recalculate, and these would otherwise run against
    /// half-filled boxes.
    /// </summary>
    private bool _loading = true;

    private readonly LabelTemplate _template;
    private readonly int           _runLabels;     // how many labels the next run will print (at least 1)

    /// <summary>
    /// Sizes are in millimetres, and a Cols value of 0 marks the Custom entry, which leaves the
    /// boxes untouched.
    /// </summary>
    private sealed record Preset(string Name, double PageW, double PageH, int Cols, int Rows, double MarginX, double MarginY, double PitchX, double PitchY);

    public SheetLayoutWindow(LabelTemplate template, int runLabels)
    {
        InitializeComponent();
        _template  = template;
        // A run of zero or fewer is counted as one label, so the summary always has at least one
        // label to place.
        _runLabels = Math.Max(1, runLabels);

        PresetCombo.ItemsSource = new List<Preset>
        {
            new("Custom — use the values below", 0, 0, 0, 0, 0, 0, 0, 0),
            new("A4 · 2 × 10 (20 per page)", 210, 297, 2, 10, 7, 13.5, 99, 27),
            new("A4 · 3 × 8 (24 per page)", 210, 297, 3, 8, 7, 13.5, 66, 33.9),
            new("A4 · 2 × 7 (14 per page)", 210, 297, 2, 7, 5, 15.5, 100, 38.1),
            new("A4 · 1 × 8 (8 per page)", 210, 297, 1, 8, 10, 13, 190, 33.8),
            new("A4 · 4 × 12 (48 per page)", 210, 297, 4, 12, 8, 13, 48.5, 22.5),
            new("A3 · 3 × 12 (36 per page)", 297, 420, 3, 12, 10, 15, 92, 32),
            new("Letter · 3 × 10 (30 per page)", 215.9, 279.4, 3, 10, 4.8, 12.7, 69.8, 25.4),
        };
        PresetCombo.DisplayMemberPath = "Name";
        // Custom is selected while loading is still suppressed, so the boxes keep the template's
        // saved values instead of a preset's.
        PresetCombo.SelectedIndex     = 0;

        var s = template.Sheet;
        EnabledCheck.IsChecked = s.Enabled;
        PageWBox.Text          = s.PageWidthMm.ToString("0.##");
        PageHBox.Text          = s.PageHeightMm.ToString("0.##");
        ColsBox.Text           = s.Columns.ToString();
        RowsBox.Text           = s.Rows.ToString();
        MarginXBox.Text        = s.MarginLeftMm.ToString("0.##");
        MarginYBox.Text        = s.MarginTopMm.ToString("0.##");
        PitchXBox.Text         = s.PitchXMm.ToString("0.##");
        PitchYBox.Text         = s.PitchYMm.ToString("0.##");
        OutlineCheck.IsChecked = s.ShowOutlines;

        _loading = false;
        // The summary is drawn once here because every change event above was ignored while
        // loading.
        Recalculate(this, new());
    }

    /// <summary>
    /// Text that does not parse falls back to a default instead of throwing, so a half-typed value
    /// such as "" or "-" still gives a usable layout.
    /// </summary>
    private static double Num(TextBox box, double fallback) => double.TryParse(box.Text, out var v) ? v : fallback;
    private static int    Int(TextBox box, int fallback)    => int.TryParse(box.Text, out var v) ? v : fallback;

    /// <summary>
    /// Returns a new object on every call, so the template is left untouched until OK. Empty boxes
    /// give a 210 × 297 page, a 1 × 1 grid, and zero margins and pitch.
    /// </summary>
    private SheetLayout Current() => new()
    {
        Enabled      = EnabledCheck.IsChecked == true,
        PageWidthMm  = Num(PageWBox,  210),
        PageHeightMm = Num(PageHBox,  297),
        Columns      = Int(ColsBox,   1),
        Rows         = Int(RowsBox,   1),
        MarginLeftMm = Num(MarginXBox, 0),
        MarginTopMm  = Num(MarginYBox, 0),
        PitchXMm     = Num(PitchXBox,  0),
        PitchYMm     = Num(PitchYBox,  0),
        ShowOutlines = OutlineCheck.IsChecked == true,
    };

    // -- Event handlers -----------------------------------------------------------------------

    private void Preset_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || PresetCombo.SelectedItem is not Preset p || p.Cols == 0) return;
        PageWBox.Text   = p.PageW.ToString("0.##");
        PageHBox.Text   = p.PageH.ToString("0.##");
        ColsBox.Text    = p.Cols.ToString();
        RowsBox.Text    = p.Rows.ToString();
        MarginXBox.Text = p.MarginX.ToString("0.##");
        MarginYBox.Text = p.MarginY.ToString("0.##");
        PitchXBox.Text  = p.PitchX.ToString("0.##");
        PitchYBox.Text  = p.PitchY.ToString("0.##");
        // Applying a preset also turns on multi-label printing, which raises Checked and so causes
        // another recalculation.
        EnabledCheck.IsChecked = true;
    }

    private void Recalculate(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_loading || SummaryText is null) return;
        var s = Current();
        var lw = _template.Media.WidthMm;
        var lh = _template.Media.HeightMm;
        var perPage = s.PerPage;
        // For example, 45 labels at 24 per page gives 45 / 24 = 1.875, which rounds up to 2 pages,
        // and 45 % 24 = 21 labels on the last page.
        var pages   = (int)Math.Ceiling(_runLabels / (double)perPage);

        var summary = $"Label {lw:0.#} × {lh:0.#} mm · {perPage} per page · " +
                      $"{_runLabels} label{(_runLabels == 1 ? "" : "s")} in the current run would need {pages} page{(pages == 1 ? "" : "s")}" +
                      (_runLabels % perPage != 0 ? $" (last page part-filled with {_runLabels % perPage})." : ".");

        // The label size comes from the template's media. A non-null message turns the summary
        // from black to an orange-brown.
        var problem = s.FitProblem(lw, lh);
        if (problem is not null) summary += $"\n⚠  {problem}  Reduce the columns/rows, the margins or the pitch.";

        SummaryText.Text        = summary;
        SummaryText.Foreground  = problem is null
            ? System.Windows.Media.Brushes.Black
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB0, 0x5A, 0x00));
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var s = Current();
        // Fit is checked only when multi-label printing is on. Answering No keeps the dialog open
        // with nothing saved.
        if (s.Enabled)
        {
            var problem = s.FitProblem(_template.Media.WidthMm, _template.Media.HeightMm);
            if (problem is not null &&
                MessageBox.Show(this, problem + "\n\nSave the layout anyway?", "Sheet layout",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }

        // A layout saved from this dialog always has AutoFromMedia set to false.
        s.AutoFromMedia = false;
        _template.Sheet = s;
        DialogResult    = true;
    }
}
