/*
 * Scoped guard that hands its token back to the frame-cycle owner on Dispose, and does nothing for
 * a renderer without frame-cycle support.
 */
namespace CallaVia.Studio.Engine.Interfaces;

internal ref struct SceneFrameCycleScope
{
    private ISceneFrameCycleOwner? _owner;
    private readonly long _token;

    internal SceneFrameCycleScope(ISceneFrameCycleOwner owner, long token)
    {
        _owner = owner;
        _token = token;
    }

    /// <summary>
    /// A renderer that is null or lacks ISceneFrameCycleRenderer gets a default scope, whose null
    /// owner turns Dispose into a no-op.
    /// </summary>
    internal static SceneFrameCycleScope Begin(ISceneRenderer? renderer)
        => renderer is ISceneFrameCycleRenderer scoped
            ? scoped.BeginFrameCycle()
            : default;

    public void Dispose()
    {
        _owner?.ReleaseFrameCycle(_token);
        // Clearing the owner means a second Dispose releases nothing more.
        _owner = null;
    }
}
