/*
 * Exception thrown when a camera source fails frame-ownership validation for a device; it carries
 * the device id, the source's runtime type and the failure kind, and builds its message from them.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public sealed class CameraFrameLeaseCapabilityException : InvalidOperationException
{
    public CameraFrameLeaseCapabilityException(
        string deviceId, Type sourceType, CameraFrameLeaseCapabilityFailure failure)
        : base(CreateMessage(deviceId, sourceType, failure))
    {
        DeviceId = deviceId;
        SourceType = sourceType;
        Failure = failure;
    }

    public string DeviceId { get; }
    public Type SourceType { get; }
    public CameraFrameLeaseCapabilityFailure Failure { get; }

    private static string CreateMessage(string deviceId, Type sourceType, CameraFrameLeaseCapabilityFailure failure)
    {
        // MissingLeaseOwner gets a specific message; every other failure value falls back to the
        // generic ownership-validation text.
        return failure switch
        {
            CameraFrameLeaseCapabilityFailure.MissingLeaseOwner =>
                $"Camera source {sourceType.Name} for device '{deviceId}' exposes borrowed frame memory without a lease capability.",
            _ =>
                $"Camera source {sourceType.Name} for device '{deviceId}' failed frame ownership validation."
        };
    }
}
