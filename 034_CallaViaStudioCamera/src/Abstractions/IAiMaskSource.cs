/*
 * Exposes a try-style acquisition of a read lease on the AI mask.
 */
using CallaVia.Studio.Camera.Shaders;

namespace CallaVia.Studio.Camera.Abstractions;

public interface IAiMaskSource
{
    bool TryAcquireAiMask(out AiMaskReadLease lease);
}
