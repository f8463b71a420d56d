/*
 * Holds yaw, pitch and zoom for an interactive orbit preview of a NativeModel3DProperties owner;
 * it is created only inside its assembly, and the owner decides through OwnsCameraPreview,
 * CommitCameraPreview and CancelCameraPreview whether it is live, committed or cancelled.
 */
namespace CallaVia.Studio.Domain.Elements;

/// <summary>
/// Short-lived orbit state for interactive camera preview. Updates stay local
/// until <see cref="Commit"/> writes them back to the owner; disposing cancels.
/// </summary>
public sealed class NativeModel3DCameraPreview : IDisposable
{
    private readonly NativeModel3DProperties _owner;

    public float YawRadians { get; private set; }
    public float PitchRadians { get; private set; }
    public float Zoom { get; private set; }
    public bool IsActive => _owner.OwnsCameraPreview(this);

    internal NativeModel3DCameraPreview(
        NativeModel3DProperties owner,
        float yaw,
        float pitch,
        float zoom)
    {
        _owner = owner;
        YawRadians = yaw;
        PitchRadians = pitch;
        Zoom = zoom;
    }

    /// <summary>
    /// Returns false and keeps the old values when the owner no longer holds this preview or any
    /// input is NaN or infinite; zoom is clamped to 0.1..100, so 250 is stored as 100, and the
    /// owner is notified only when a value changes.
    /// </summary>
    public bool Update(float yaw, float pitch, float zoom)
    {
        if (!IsActive ||
            !float.IsFinite(yaw) ||
            !float.IsFinite(pitch) ||
            !float.IsFinite(zoom))
        {
            return false;
        }
        zoom = Math.Clamp(zoom, 0.1f, 100f);
        if (YawRadians == yaw && PitchRadians == pitch && Zoom == zoom) return true;

        YawRadians = yaw;
        PitchRadians = pitch;
        Zoom = zoom;
        _owner.NotifyCameraPreview();
        return true;
    }

    public bool Commit() => _owner.CommitCameraPreview(this);

    public void Dispose() => _owner.CancelCameraPreview(this);
}
