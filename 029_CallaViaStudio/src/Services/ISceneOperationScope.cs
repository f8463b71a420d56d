namespace CallaVia.Studio.Services;

/// <summary>
/// A disposable, undoable scene-operation scope. Disposing commits through the
/// existing <see cref="IUndoableSceneOperations"/> contracts; <see cref="Cancel"/>
/// and <see cref="Rollback"/> restore every captured state. Every method is
/// idempotent, and Cancel/Rollback cannot interrupt an in-flight commit.
/// </summary>
public interface ISceneOperationScope : IDisposable
{
    /// <summary>
    /// Calling it after a commit has started has no effect.
    /// </summary>
    void Cancel();
    /// <summary>
    /// Calling it more than once is a no-op.
    /// </summary>
    void Rollback();
}
