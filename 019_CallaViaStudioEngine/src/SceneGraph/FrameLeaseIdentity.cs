/*
 * Identifies a frame lease; a zero lease token marks it invalid.
 */
namespace CallaVia.Studio.Engine.SceneGraph;

public readonly record struct FrameLeaseIdentity(
    long LeaseToken,
    long OwnerGeneration,
    int ResourceSlot,
    long ResourceGeneration)
{
    public bool IsValid => LeaseToken != 0;
}
