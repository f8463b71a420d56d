/*
 * Declares scene render contracts: one begins a frame cycle scope, one releases a cycle by its
 * long token, one exposes an adjustable preparation budget in milliseconds, and a media source
 * hands out scene video bindings.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Interfaces;

internal interface ISceneFrameCycleOwner
{
    void ReleaseFrameCycle(long token);
}

internal interface ISceneFrameCycleRenderer
{
    SceneFrameCycleScope BeginFrameCycle();
}

public interface IScenePreparationRenderer
{
    int PreparationBudgetMs { get; set; }
}

public interface ISceneVideoBindingSource : IMediaSource, IDisposable, IProvidersSource
{
    SceneVideoBinding AcquireSceneVideoBinding();
}
