/*
 * Wraps another set of scene operation scopes and first offers each move, scale, transform or
 * property edit to the animation timeline as an auto-key operation. When the timeline returns
 * null, the same call goes to the wrapped scopes with the same scene and elements, so ordinary
 * editing is unchanged outside that case.
 */
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.ViewModels.Animation;

namespace CallaVia.Studio.Services;

/// <summary>
/// Routes authorized direct-manipulation operations through Animation Mode.
/// Non-animatable service operations keep their ordinary scene scopes.
/// </summary>
internal sealed class AnimationAuthoringScopes : ISceneOperationScopes
{
    private readonly ISceneOperationScopes _original;
    private readonly AnimationTimelineViewModel _timeline;

    public AnimationAuthoringScopes(
        ISceneOperationScopes original,
        AnimationTimelineViewModel timeline)
    {
        _original = original;
        _timeline = timeline;
    }

    public ISceneOperationScope BeginMoveOperation(Scene scene, IEnumerable<SceneElement> elements) =>
        _timeline.BeginAutoKeyOperation(scene, elements) ?? _original.BeginMoveOperation(scene, elements);

    public ISceneOperationScope BeginScaleOperation(Scene scene, IEnumerable<SceneElement> elements) =>
        _timeline.BeginAutoKeyOperation(scene, elements) ?? _original.BeginScaleOperation(scene, elements);

    public ISceneOperationScope BeginTransformOperation(Scene scene, IEnumerable<SceneElement> elements) =>
        _timeline.BeginAutoKeyOperation(scene, elements) ?? _original.BeginTransformOperation(scene, elements);

    public ISceneOperationScope BeginPropertyOperation(
        Scene scene,
        IEnumerable<SceneElement> elements,
        string description)
    {
        // Materialized once so the layer check and the scope that follows see the same elements
        // and the sequence is enumerated only once.
        var elementArray = elements.ToArray();
        // Property edits are offered for auto-keying only when every element is a layer; an empty
        // set also passes, because All is true for no elements.
        var keyed = elementArray.All(element => element.Type == ElementType.Layer)
            ? _timeline.BeginAutoKeyOperation(scene, elementArray)
            : null;
        return keyed ?? _original.BeginPropertyOperation(scene, elementArray, description);
    }
}
