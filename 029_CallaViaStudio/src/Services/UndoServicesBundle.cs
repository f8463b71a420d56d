namespace CallaVia.Studio.Services;

/// <summary>
/// One document's history and the undo-aware operations that write to it, handed together to the
/// view models that edit that document.
/// </summary>
public sealed record UndoServicesBundle(
    IUndoRedoManager Manager,
    IHistoryRecorder Recorder,
    IUndoableSceneOperations UndoableOps,
    ISceneOperationScopes OperationScopes,
    IUndoableSceneAnimationOperations AnimationOps);
