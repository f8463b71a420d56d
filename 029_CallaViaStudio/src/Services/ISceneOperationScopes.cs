using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

/// <summary>
/// <para>Factory for the canvas-operation scopes. Every caller captures each
/// affected element's geometry and everything that shapes the element in the
/// current scene — properties, keyframes, effects and the scene-level audio
/// element volumes — before opening a scope, so that Cancel/Rollback restores
/// every one of them; commits go through the existing RecordExternalChange
/// feedback-suppression pipeline.</para>
/// <para><b>Concurrency is out of scope</b>: at most one scope over a given
/// element set may be open at a time (renderer drag, numeric-field edit and
/// align commands — the callers — satisfy this).</para>
/// <para><b>External identity is held for the scope lifetime</b>: until both commit
/// and rollback are registered synchronously, Cancel → atomic restore_state → Commit.
/// Undo/Redo are excluded through the already-open scope document session and each
/// rejected intent's platform-context resource disposal, matching Restore_Quiesce
/// without spanning the whole drag/type span.</para>
/// </summary>
public interface ISceneOperationScopes
{
    /// <summary>Opens a scale scope over the given elements of a scene.</summary>
    ISceneOperationScope BeginScaleOperation(Scene scene, IEnumerable<SceneElement> elements);

    /// <summary>Opens a move scope over the given elements of a scene.</summary>
    ISceneOperationScope BeginMoveOperation(Scene scene, IEnumerable<SceneElement> elements);

    /// <summary>Opens a rotate scope over the given elements of a scene.</summary>
    ISceneOperationScope BeginTransformOperation(Scene scene, IEnumerable<SceneElement> elements);

    /// <summary>Opens a property scope: one element-property command on commit.</summary>
    ISceneOperationScope BeginPropertyOperation(Scene scene, IEnumerable<SceneElement> elements, string description);
}
