using System;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Leased frame source that also reports each committed typed frame by its version.
/// </summary>
public interface ICameraTypedFramePublisher : ICameraFrameLeaseSource
{
    /// <summary>
    /// Native diagnostic notification after a producer has committed a typed frame.
    /// Payload-bearing validation must use <see cref="ICameraFrameLeaseSource.TryEnterFrameRead" />;
    /// this event is not a required validity signal before a separately admitted frame handoff.
    /// </summary>
    event Action<long> TypedFrameCaptured;
}
