using System;
using System.Linq;
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Domain.Snapshots;

/// <summary>
/// Immutable timeline version of an element property. A memento captures the
/// concrete timeline, its original ITimeSource instance and its version at the
/// instant an edit command begins. Snapshots may be created only by a source
/// covariant with the timeline's runtime type; redundant type inspection helpers are not exposed.
/// </summary>
public interface IAnimationSnapshot : IDisposable
{
    string ElementId { get; }
    string PropertyPath { get; }
    Type ValueType { get; }

    /// <summary>
    /// Restores the source timeline instance. It must not be cloned; a later
    /// command is permitted to continue editing that same timeline before
    /// this snapshot is disposed by command history.
    /// </summary>
    void Restore(SceneAnimationStore store);
}

/// <summary>
/// Internal duality on a generic timeline. Keeping capture on the timeline
/// removes all runtime Property-to-Timeline casts from the command subsystem.
/// </summary>
internal interface IAnimationSnapshotSource
{
    /// <summary>
    /// Capturing on the timeline itself keeps the command subsystem free of property-to-timeline
    /// casts.
    /// </summary>
    IAnimationSnapshot CaptureCurrent(SceneAnimationStore store);
}
