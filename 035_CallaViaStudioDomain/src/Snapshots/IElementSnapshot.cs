using System;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Snapshots;

/// <summary>Immutable historical copy of one scene element.</summary>
public interface IElementSnapshot : IDisposable
{
    string ElementId { get; }
    Rect2D Bounds { get; }

    /// <summary>Approximate retained-memory cost of this snapshot.</summary>
    long EstimatedBytes => 0;

    void Restore(SceneElement target);
    /// <summary>
    /// Implementations must not share disposable buffers with the original.
    /// </summary>
    IElementSnapshot Clone();       // deep-copy; original stays usable
    bool StateEquals(IElementSnapshot other);
}
