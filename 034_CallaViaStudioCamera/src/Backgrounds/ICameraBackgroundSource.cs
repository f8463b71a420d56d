using System;

namespace CallaVia.Studio.Camera.Backgrounds;

/// <summary>
/// Read-only camera background inspection contract. New code should prefer
/// <see cref="CameraBackgroundSnapshot"/> over enumerating UI property graphs.
/// </summary>
public interface ICameraBackgroundSource
{
    /// <summary>
    /// Returns false when no background is available; snapshot is not meaningful then.
    /// </summary>
    bool TryGetCameraBackground(out CameraBackgroundSnapshot snapshot);
}

/// <summary>
/// Optional change-notification extension. Not all conforming sources
/// implement this interface.
/// </summary>
public interface ICameraBackgroundChangeSource : ICameraBackgroundSource
{
    /// <summary>
    /// Not every background source raises this, so callers may still need to poll.
    /// </summary>
    event EventHandler? BackgroundChanged;
}
