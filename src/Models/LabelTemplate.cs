/*
 * The design a user edits and saves: the media it prints on, its elements in drawing order, the
 * counter, an optional data file, the records kept inside the label, the sheet layout and the
 * colour rules. Every settable member notifies through Set, so the undo history and the canvas see
 * each edit. TemplateSerializer saves it as the .bratedex JSON.
 */
using System.Collections.ObjectModel;

namespace Bratedex.LabelStudio.Models;

/// <summary>
/// One label design.
/// </summary>
public class LabelTemplate : ObservableObject
{
    /// <summary>Format version of the saved file; 1 is the current version.</summary>
    public int SchemaVersion
    {
        get => _schemaVersion;
        set => Set(ref _schemaVersion, value);
    }

    public string? Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    public string? Notes
    {
        get => _notes;
        set => Set(ref _notes, value);
    }

    /// <summary>The stock the label prints on; never null.</summary>
    public MediaDefinition Media
    {
        get => _media;
        set => Set(ref _media, value ?? new MediaDefinition());
    }

    /// <summary>The elements, drawn first to last.</summary>
    public ObservableCollection<LabelElement> Elements
    {
        get => _elements;
        set => Set(ref _elements, value ?? []);
    }

    /// <summary>The value of <c>{Counter}</c> on the next label printed.</summary>
    public long CounterStart
    {
        get => _counterStart;
        set => Set(ref _counterStart, value);
    }

    /// <summary>How far the counter moves for each physical label.</summary>
    public int CounterStep
    {
        get => _counterStep;
        set => Set(ref _counterStep, value);
    }

    /// <summary>Minimum digit count of <c>{Counter}</c>; 0 means no padding.</summary>
    public int CounterPadding
    {
        get => _counterPadding;
        set => Set(ref _counterPadding, value);
    }

    /// <summary>The data file the design merges; null when it has none.</summary>
    public string? DataFilePath
    {
        get => _dataFilePath;
        set => Set(ref _dataFilePath, value);
    }

    /// <summary>The sheet of <see cref="DataFilePath"/> to read, for workbooks.</summary>
    public string? DataSheetName
    {
        get => _dataSheetName;
        set => Set(ref _dataSheetName, value);
    }

    /// <summary>Records kept inside the label itself.</summary>
    public RecordTable Records
    {
        get => _records;
        set => Set(ref _records, value ?? new RecordTable());
    }

    public SheetLayout Sheet
    {
        get => _sheet;
        set => Set(ref _sheet, value ?? new SheetLayout());
    }

    /// <summary>Colours chosen by column values.</summary>
    public List<ValueStyle> ValueStyles
    {
        get => _valueStyles;
        set => Set(ref _valueStyles, value ?? []);
    }

    private int _schemaVersion = 1;
    private string? _name, _notes, _dataFilePath, _dataSheetName;
    private MediaDefinition _media = new();
    private ObservableCollection<LabelElement> _elements = [];
    private long _counterStart = 1;
    private int _counterStep = 1;
    private int _counterPadding;
    private RecordTable _records = new();
    private SheetLayout _sheet = new();
    private List<ValueStyle> _valueStyles = [];
}
