/*
 * Internal contract for handing an AI mask lease back by its identity.
 */
namespace CallaVia.Studio.Camera.Shaders;

internal interface IAiMaskLeaseOwner
{
    void ReleaseAiMask(in AiMaskLeaseIdentity identity);
}
