/*
 * Lays the physical labels of one print job out on pages. A template whose sheet layout is enabled
 * gets pages of the sheet's size, filled row by row at SheetLayout.PositionMm; any other template
 * gets one page per web of its media: one label at its media size, or the ups of a multi-up web at
 * their margins and pitches. A label of a multi-cut media is one piece holding one row per cut, so
 * label k of the job merges row rows[k / copies × cuts] (no row when there is no data, and the job
 * is then one label) with the counter counterStart + counterStep × cuts × k, and LabelRenderer's
 * ForCut moves both on for each further cut. LabelRenderer draws each label clipped to its die, on
 * one layer only when a layer pass is given.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Bratedex.LabelStudio.Models;
using Bratedex.LabelStudio.Rendering;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio.Printing;

/// <summary>
/// The pages of one pass of a job: the sheet's grid when the template has a sheet enabled,
/// otherwise one web of the media per page.
/// </summary>
public class SheetPaginator : DocumentPaginator
{
    private readonly LabelTemplate _template;
    private readonly DataSource? _data;
    private readonly int[] _rows;
    private readonly int _copies;
    private readonly long _counterStart;
    private readonly int _counterStep;
    private readonly LayerType? _layerFilter;
    private readonly int _cuts;
    private readonly int _labels;
    private readonly int _perPage;

    /// <summary>
    /// Copies must be at least 1. A null layerFilter draws every layer, as an ordinary print does.
    /// </summary>
    public SheetPaginator(LabelTemplate template, DataSource? data, int[] rows, int copies, long counterStart, int counterStep, LayerType? layerFilter)
    {
        _template = template;
        _data = data;
        _rows = rows;
        _copies = copies;
        _counterStart = counterStart;
        _counterStep = counterStep;
        _layerFilter = layerFilter;
        var media = template.Media;
        (_labels, _cuts) = Count(media, data, rows.Length, copies);
        var sheet = template.Sheet;
        _perPage = sheet.Enabled ? sheet.PerPage : media.UpsAcrossCount * media.UpsDownCount;
        PageSize = sheet.Enabled
            ? new Size(Units.MmToDiu(sheet.PageWidthMm), Units.MmToDiu(sheet.PageHeightMm))
            : new Size(Units.MmToDiu(WebMm(media.UpsAcrossCount, media.WebWidthMm, media.UpsLeftMarginMm, media.UpsPitchXMm, media.WidthMm)),
                       Units.MmToDiu(WebMm(media.UpsDownCount, media.WebHeightMm, media.UpsTopMarginMm, media.UpsPitchYMm, media.HeightMm)));
    }

    /// <summary>
    /// Physical labels in a job and the cuts of each: the pieces the rows fill, cuts rows to a
    /// piece, × copies, or the copies of one label without data; an ordinary label is one cut.
    /// </summary>
    internal static (int Labels, int Cuts) Count(MediaDefinition media, DataSource? data, int rows, int copies)
    {
        var cuts = Math.Max(1, media.MultiCutsMm.Count);
        return ((data is null ? 1 : (rows + cuts - 1) / cuts) * copies, cuts);
    }

    /// <summary>
    /// The web along one axis: the label itself with one up, else the recorded web size, or where
    /// the last up ends when none is recorded.
    /// </summary>
    private static double WebMm(int ups, double webMm, double marginMm, double pitchMm, double labelMm) =>
        ups <= 1 ? labelMm : webMm > 0 ? webMm : UpMm(ups - 1, ups, marginMm, pitchMm, labelMm) + labelMm;

    /// <summary>
    /// Where up index starts along one axis: the margin plus index pitches, the label size when the
    /// pitch is 0; a single up sits at 0.
    /// </summary>
    private static double UpMm(int index, int ups, double marginMm, double pitchMm, double labelMm) =>
        ups <= 1 ? 0 : marginMm + index * (pitchMm > 0 ? pitchMm : labelMm);

    public override bool IsPageCountValid => true;

    /// <summary>
    /// Rounded up: 45 labels at 24 per page are 2 pages, the last one part-filled.
    /// </summary>
    public override int PageCount => (_labels + _perPage - 1) / _perPage;

    public override Size PageSize { get; set; }

    public override IDocumentPaginatorSource Source => null!;

    /// <summary>
    /// A white page with the labels of its positions drawn on it; positions past the last label
    /// stay empty, and sheet outlines are drawn round every position on the ordinary passes only,
    /// so no spot ink traces them.
    /// </summary>
    public override DocumentPage GetPage(int pageNumber)
    {
        var sheet = _template.Sheet;
        var media = _template.Media;
        var outline = LabelRenderer.BuildOuterDieGeometry(media)
                      ?? new RectangleGeometry(new Rect(0, 0, Units.MmToDiu(media.WidthMm), Units.MmToDiu(media.HeightMm)));
        var pen = new Pen(Brushes.LightGray, Units.MmToDiu(0.1));
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(PageSize));
            for (int i = 0; i < _perPage; i++)
            {
                var label = pageNumber * _perPage + i;
                var (x, y) = sheet.Enabled
                    ? sheet.PositionMm(i, media.WidthMm, media.HeightMm)
                    : (UpMm(i % media.UpsAcrossCount, media.UpsAcrossCount, media.UpsLeftMarginMm, media.UpsPitchXMm, media.WidthMm),
                       UpMm(i / media.UpsAcrossCount, media.UpsDownCount, media.UpsTopMarginMm, media.UpsPitchYMm, media.HeightMm));
                dc.PushTransform(new TranslateTransform(Units.MmToDiu(x), Units.MmToDiu(y)));
                if (label < _labels)
                    LabelRenderer.RenderLabel(dc, _template, ContextFor(label), _layerFilter, true);
                if (sheet.Enabled && sheet.ShowOutlines && _layerFilter is null or LayerType.Standard)
                    dc.DrawGeometry(null, pen, outline);
                dc.Pop();
            }
        }
        return new DocumentPage(visual, PageSize, new Rect(PageSize), new Rect(PageSize));
    }

    /// <summary>
    /// Start 100, step 1 and 3 copies: the second row's labels count 103, 104 and 105. With two
    /// cuts the second piece starts at the third row and counts 106, 108 and 110.
    /// </summary>
    private MergeContext ContextFor(int label) => new()
    {
        Data = _data,
        RowIndex = _data is null ? -1 : _rows[label / _copies * _cuts],
        Counter = _counterStart + (long)_counterStep * _cuts * label,
        CounterPadding = _template.CounterPadding,
    };
}
