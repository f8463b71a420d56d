using System;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Project;

/// <summary>
/// An active project content mutation. The returned handle must be committed
/// to make the edit final; disposal without commit discards it.
/// </summary>

public interface IProjectContentMutation : IDisposable
{
    /// <summary>
    /// Commit makes the edit final; disposing without Commit discards it, so commit before
    /// disposing.
    /// </summary>
    void Commit();
}
