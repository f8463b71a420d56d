/*
 * Frame lease identity, valid only with nonzero token and owner generation and a non-negative
 * slot.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public readonly record struct CameraFrameLeaseIdentity(
    long LeaseToken,
    long OwnerGeneration,
    int ResourceSlot,
    long ResourceGeneration)
{
    public bool IsValid => LeaseToken != 0 && OwnerGeneration != 0 && ResourceSlot >= 0;
}
