/*
 * Keeps undo/redo history for one live template as whole-template JSON snapshots, listening to
 * change notifications from the template, its media and each element. The first edit of a burst
 * pushes the last committed snapshot onto the undo list. A timer, restarted on every edit, commits
 * the new state 400 ms after the last change. Undo and Redo first commit any pending burst, then
 * swap snapshots and return a freshly deserialized template that the service now tracks, so
 * callers must replace their template with it.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Threading;
using Bratedex.LabelStudio.Models;

namespace Bratedex.LabelStudio.Services;

/// <summary>
/// Whole-template undo/redo. Snapshots are the template's JSON form (via
/// <see cref="TemplateSerializer"/>), independent of the live object graph and
/// capped by count. Property edits are coalesced: a burst of changes becomes one
/// history entry when the burst goes quiet, so every gesture undoes in one step.
/// </summary>
public class UndoService
{
    private const int MaxDepth = 100;
    private static readonly TimeSpan CommitDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// A List rather than a Stack, so PushUndo can drop the oldest entry from the bottom once
    /// MaxDepth is exceeded.
    /// </summary>
    private readonly List<string> _undoStack = [];
    private readonly Stack<string> _redoStack = [];
    private readonly DispatcherTimer _commitTimer;

    /// <summary>
    /// The last committed JSON state; during a burst the live template is ahead of it until Commit
    /// runs.
    /// </summary>
    private string _current = "";
    private LabelTemplate? _template;
    private MediaDefinition? _hookedMedia;
    private bool _pendingCommit;
    /// <summary>
    /// Set while Restore runs so notifications raised then are not recorded as edits.
    /// </summary>
    private bool _restoring;

    public UndoService()
    {
        _commitTimer = new DispatcherTimer { Interval = CommitDelay };
        _commitTimer.Tick += (_, _) => Commit();
    }

    /// <summary>Raised when CanUndo/CanRedo may have changed.</summary>
    public event EventHandler? StateChanged;

    /// <summary>Raised after an undo/redo restore and after every tracked edit.</summary>
    public event EventHandler? DocumentChanged;

    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    /// <summary>Starts tracking edits to <paramref name="template"/> with an empty history.</summary>
    public void Reset(LabelTemplate template)
    {
        Rehook(template);
        _current = TemplateSerializer.ToJson(template);
        _undoStack.Clear();
        _redoStack.Clear();
        _pendingCommit = false;
        _commitTimer.Stop();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public LabelTemplate? Undo()
    {
        // Worked example: editing A into B pushes A and starts a burst. Undo then commits B into
        // _current, moves B to redo and restores A.
        Commit();
        if (_undoStack.Count == 0) return null;
        _redoStack.Push(_current);
        _current = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        return Restore();
    }

    public LabelTemplate? Redo()
    {
        Commit();
        if (_redoStack.Count == 0) return null;
        PushUndo(_current);
        _current = _redoStack.Pop();
        return Restore();
    }

    /// <summary>
    /// The result is a new object; Rehook removes every handler from the old template, so later
    /// edits on the old instance go untracked.
    /// </summary>
    private LabelTemplate? Restore()
    {
        _restoring = true;
        try
        {
            var template = TemplateSerializer.FromJson(_current);
            Rehook(template);
            return template;
        }
        finally
        {
            _restoring = false;
            // Events fire in finally, so listeners are notified even if deserialization throws.
            StateChanged?.Invoke(this, EventArgs.Empty);
            DocumentChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Commit()
    {
        _commitTimer.Stop();
        if (!_pendingCommit || _template is null) return;
        _current = TemplateSerializer.ToJson(_template);
        _pendingCommit = false;
    }

    private void OnEdited()
    {
        if (_restoring) return;
        if (!_pendingCommit)
        {
            PushUndo(_current);  // snapshot of the pre-burst state
            // Any new edit clears redo, since the redone states no longer follow from the current
            // one.
            _redoStack.Clear();
            _pendingCommit = true;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        // Restarting the timer on each edit is what merges a burst: the commit runs only after 400
        // ms with no further change.
        _commitTimer.Stop();
        _commitTimer.Start();
        DocumentChanged?.Invoke(this, EventArgs.Empty);
    }

    private void PushUndo(string snapshot)
    {
        _undoStack.Add(snapshot);
        if (_undoStack.Count > MaxDepth) _undoStack.RemoveAt(0);
    }

    private void Rehook(LabelTemplate template)
    {
        Unhook();
        _template = template;
        template.PropertyChanged += OnTemplateProperty;
        HookMedia(template.Media);
        template.Elements.CollectionChanged += OnElementsChanged;
        foreach (var item in template.Elements)
            item.PropertyChanged += OnMemberProperty;
    }

    private void Unhook()
    {
        if (_template is null) return;
        _template.PropertyChanged -= OnTemplateProperty;
        if (_hookedMedia is not null)
        {
            _hookedMedia.PropertyChanged -= OnMemberProperty;
            _hookedMedia = null;
        }
        _template.Elements.CollectionChanged -= OnElementsChanged;
        foreach (var item in _template.Elements)
            item.PropertyChanged -= OnMemberProperty;
        _template = null;
    }

    private void HookMedia(MediaDefinition media)
    {
        if (_hookedMedia is not null) _hookedMedia.PropertyChanged -= OnMemberProperty;
        _hookedMedia = media;
        media.PropertyChanged += OnMemberProperty;
    }

    private void OnTemplateProperty(object? sender, PropertyChangedEventArgs e)
    {
        // When the Media object is replaced, handlers move to the new instance so its later edits
        // are still recorded.
        if (e.PropertyName == nameof(LabelTemplate.Media) && _template is not null) HookMedia(_template.Media);
        OnEdited();
    }

    private void OnMemberProperty(object? sender, PropertyChangedEventArgs e) => OnEdited();

    private void OnElementsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Move leaves membership unchanged, so no handlers need adding or removing.
        if (e.Action == NotifyCollectionChangedAction.Move) { OnEdited(); return; }
        if (e.OldItems is not null)
            foreach (LabelElement item in e.OldItems) item.PropertyChanged -= OnMemberProperty;
        if (e.NewItems is not null)
            foreach (LabelElement item in e.NewItems) item.PropertyChanged += OnMemberProperty;
        OnEdited();
    }
}
