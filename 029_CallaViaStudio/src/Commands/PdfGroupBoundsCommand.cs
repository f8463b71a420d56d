/*
 * Moves a non-empty group of elements onto one shared bounds rectangle and, on undo, puts each
 * element back on its own original bounds. Execute and Undo both go through ApplyTransaction. It
 * assigns the bounds, refreshes the recorder's shadows and notifies the owning scenes. On any
 * failure it restores the bounds it found on entry and rethrows.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Commands;

public sealed partial class PdfGroupBoundsCommand(
    IReadOnlyList<SceneElement> elements,
    Rect2D after,
    IHistoryRecorder recorder,
    Project? project = null) : IUndoRedoCommand, IAffectsSceneElements
{
    /// <summary>
    /// Rejects a null or empty list, so every later loop has at least one element.
    /// </summary>
    private readonly IReadOnlyList<SceneElement> _elements = elements is null
        ? throw new ArgumentNullException(nameof(elements))
        : elements.Count == 0
            ? throw new ArgumentException("PDF bounds command requires at least one element.", nameof(elements))
            : elements;
    /// <summary>
    /// Captured once at construction, so Undo returns the elements to their bounds at creation
    /// time, not at the moment of the last Execute.
    /// </summary>
    private readonly Rect2D[] _before = elements.Select(element => element.Bounds).ToArray();
    private readonly Rect2D _after = after;
    private readonly IHistoryRecorder _recorder = recorder
        ?? throw new ArgumentNullException(nameof(recorder));
    private readonly Project? _project = project;

    public string Description => "Расположить страницы PDF";
    public IReadOnlyList<SceneElement> AffectedElements => _elements;
    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public void Execute()
    {
        // Every element gets the same rectangle. For 3 elements this is an array holding three
        // copies of _after.
        var target = Enumerable.Repeat(_after, _elements.Count).ToArray();
        ApplyTransaction(target);
    }

    public void Undo() => ApplyTransaction(_before);
    public bool CanMergeWith(IUndoRedoCommand other) => false;
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
    public void Dispose()
    {
    }

    private void ApplyTransaction(IReadOnlyList<Rect2D> target)
    {
        // Taken on every call. This is the state to fall back to if the current attempt fails,
        // which is distinct from _before.
        var rollback = _elements.Select(element => element.Bounds).ToArray();
        try
        {
            for (var index = 0; index < _elements.Count; index++)
                _elements[index].Bounds = target[index];
            _recorder.RefreshShadows(_elements);
            NotifyOwningScenes();
        }
        catch
        {
            // Each element is reset in its own try so one failing setter does not block the
            // others. The shadow refresh is then retried, and the bare throw rethrows the original
            // failure.
            for (var index = 0; index < _elements.Count; index++)
            {
                try { _elements[index].Bounds = rollback[index]; }
                catch (Exception rollbackException)
                {
                    DiagnosticsLogger.Error("PdfGroupBoundsCommand.RollbackObserver", rollbackException);
                }
            }
            try { _recorder.RefreshShadows(_elements); }
            catch (Exception rollbackException)
            {
                DiagnosticsLogger.Error("PdfGroupBoundsCommand.RollbackShadowRefresh", rollbackException);
            }
            throw;
        }
    }
}
