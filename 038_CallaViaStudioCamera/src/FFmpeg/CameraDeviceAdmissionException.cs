using System;

namespace CallaVia.Studio.Camera.FFmpeg;

/// <summary>
/// Raised when a native camera session still owns the device.
/// </summary>
internal sealed class CameraDeviceAdmissionException : InvalidOperationException
{
    /// <summary>
    /// When retired is true, the earlier session's native teardown has not yet finished; otherwise
    /// that session is still active.
    /// </summary>
    public CameraDeviceAdmissionException(long retirementId, bool retired)
        : base(retired
            ? $"MF camera session {retirementId} still owns the device while native retirement is incomplete."
            : $"MF camera session {retirementId} already owns the device.")
    {
    }
}
