using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

/// <summary>
/// One eraser stroke is many high-frequency geometry writes but one undo step.
/// </summary>
public interface IVectorEraseScope : IDisposable
{
    /// <summary>
    /// Tests the previous contour against this contour, removes nodes and keeps original handles.
    /// </summary>
    bool Apply(SceneElement element, ReadOnlySpan<double> contour);

    /// <summary>Register one geometry command. Calling it more than once has no effect.</summary>
    void Commit();

    /// <summary>Restore the first before-geometry and its complete now-out-of-scene state.</summary>
    void Rollback();
}
