using System;
using System.Threading;

namespace CallaVia.Studio.Domain.Resources;

/// <summary>
/// Provides an optimisation barrier against host commits that try to mutate
/// the same presentation as a task being joined. It is not a persistence,
/// renderer, or media deletion lock.
/// </summary>
public interface IPresentationWriteAdmission
{
    /// <summary>Tries to enter presentation-owned write admission. Disposing
    /// the returned handle releases it.</summary>
    IDisposable? TryEnter(out CancellationToken cancellationToken);
}

public enum ResourceType
{
    Unknown,
    Image,
    Gif,
    Video,
    Audio,
    Document,
    Font,
    File,
    Mesh3D,
    None = Unknown,
    /// <summary>The 3D element handlers' name for a mesh resource.</summary>
    Model3D = Mesh3D,
}

public enum ResourceEventType
{
    Registered,
    Accessed,
    Released,
    Deleted,
    Updated
}
