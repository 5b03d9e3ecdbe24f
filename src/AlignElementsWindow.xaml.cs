/*
 * Moves ticked label elements so that their edges or centres line up, or so that the gaps between
 * them are equal. The constructor wraps each template element in a Row with a display string and a
 * tick box bound to the list. Ticked collects the chosen elements, and Action_Click reads the mode
 * from the clicked button's Tag. It takes the bounding box of the ticked set once, then writes new
 * XMm or YMm values straight onto those elements, so changes apply to the template at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Bratedex.LabelStudio.Models;

namespace Bratedex.LabelStudio;

/// <summary>
/// Align / distribute the elements on a label. Tick the elements to operate on, then apply an
/// alignment — lefts, rights, tops, bottoms, a centre, or an even-spacing distribution. Purely
/// geometric, so it works on any element kind without knowing what the element draws.
/// </summary>
public partial class AlignElementsWindow : Window
{
    private readonly List<Row> _rows;
    /// <summary>
    /// This only flips on each toggle click; it does not look at the rows, so the first click ticks
    /// all even when some are already ticked.
    /// </summary>
    private bool _allState;

    public AlignElementsWindow(LabelTemplate template, LabelElement? preselect)
    {
        InitializeComponent();
        _rows = template.Elements.Select((el, i) => new Row
        {
            Element = el,
            Display = $"{(string.IsNullOrWhiteSpace(el.Name) ? el.GetType().Name.Replace("Element", "") : el.Name)}" +
                      $"   ({el.XMm:0.#}, {el.YMm:0.#}  {el.WidthMm:0.#} × {el.HeightMm:0.#} mm)",
            Checked = el == preselect,
        }).ToList();
        ElementList.ItemsSource = _rows;
        StatusText.Text = $"{template.Elements.Count} element(s) on the label.";
    }

    private List<LabelElement> Ticked() => _rows.Where(r => r.Checked).Select(r => r.Element).ToList();

    private void ToggleAll_Click(object sender, RoutedEventArgs e)
    {
        _allState = !_allState;
        // Each assignment raises PropertyChanged, which is what updates the ticks already shown in
        // the list.
        foreach (var r in _rows) r.Checked = _allState;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Applies the chosen alignment to the TICKED elements (the button's Tag carries the mode). All
    /// moves are in mm and change each element's <c>XMm</c>/<c>YMm</c> only.
    /// </summary>
    private void Action_Click(object sender, RoutedEventArgs e)
    {
        var mode = (sender as FrameworkElement)?.Tag as string ?? "";
        var ticked = Ticked();
        // Distributions need three ticked elements and alignments two; below that only the status
        // line changes and nothing moves.
        var min = (mode is "DistH" or "DistV") ? 3 : 2;
        if (ticked.Count < min) { StatusText.Text = $"Tick at least {min} elements for this action."; return; }

        // The box is measured before any move, so every element aligns to the original outer
        // edges.
        double left = ticked.Min(el => el.XMm), right = ticked.Max(el => el.XMm + el.WidthMm);
        double top = ticked.Min(el => el.YMm), bottom = ticked.Max(el => el.YMm + el.HeightMm);

        switch (mode)
        {
            case "Lefts":    foreach (var el in ticked) el.XMm = left; break;
            case "Rights":   foreach (var el in ticked) el.XMm = right - el.WidthMm; break;
            // The midpoint of the box is shared; with left 0 and right 40, a 10 mm wide element
            // gets X = 15.
            case "CentresH": { var c = (left + right) / 2; foreach (var el in ticked) el.XMm = c - el.WidthMm / 2; break; }
            case "Tops":     foreach (var el in ticked) el.YMm = top; break;
            case "Bottoms":  foreach (var el in ticked) el.YMm = bottom - el.HeightMm; break;
            case "MiddlesV": { var m = (top + bottom) / 2; foreach (var el in ticked) el.YMm = m - el.HeightMm / 2; break; }
            case "DistH":
            {
                // Even HORIZONTAL gaps between the ticked elements (first..last positions fixed):
                // the spare width is shared equally between the element-to-element gaps.
                var order = ticked.OrderBy(el => el.XMm).ToList();
                // For widths 10, 10, 10 in a box from 0 to 50, the gap is (50 − 30) / 2 = 10,
                // giving X = 0, 20 and 40. The last element then ends exactly on the right edge.
                double span = right - left, used = order.Sum(el => el.WidthMm);
                double gap = (span - used) / (order.Count - 1), x = left;
                foreach (var el in order) { el.XMm = x; x += el.WidthMm + gap; }
                break;
            }
            case "DistV":
            {
                var order = ticked.OrderBy(el => el.YMm).ToList();
                double span = bottom - top, used = order.Sum(el => el.HeightMm);
                // The vertical case works like the horizontal one; if the heights add up to more
                // than the box, the gap is negative and elements overlap by equal amounts.
                double gap = (span - used) / (order.Count - 1), y = top;
                foreach (var el in order) { el.YMm = y; y += el.HeightMm + gap; }
                break;
            }
        }
        // An unknown Tag matches no case, moves nothing and reports "Done".
        StatusText.Text = $"{ModeText(mode)} — {ticked.Count} elements.";
    }

    private static string ModeText(string mode) => mode switch
    {
        "Lefts" => "Aligned lefts",
        "Rights" => "Aligned rights",
        "CentresH" => "Centred horizontally",
        "Tops" => "Aligned tops",
        "Bottoms" => "Aligned bottoms",
        "MiddlesV" => "Centred vertically",
        "DistH" => "Distributed horizontally",
        "DistV" => "Distributed vertically",
        _ => "Done",
    };

    /// <summary>One element row in the picker list.</summary>
    public sealed class Row : INotifyPropertyChanged
    {
        private bool _checked;
        public required LabelElement Element { get; init; }
        public required string Display { get; init; }
        public bool Checked { get => _checked; set { _checked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Checked))); } }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
