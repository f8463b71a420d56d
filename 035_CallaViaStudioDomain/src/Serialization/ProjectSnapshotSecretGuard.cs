/*
 * Rejects a project snapshot whose output-graph RTMP settings still carry a stream key or a URL
 * flagged as sensitive, so such values are not serialized inline.
 */
using CallaVia.Studio.Domain.Output;

namespace CallaVia.Studio.Domain.Serialization;

internal static class ProjectSnapshotSecretGuard
{
    internal static void ThrowIfInlineSecretsRemain(ProjectDto snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A missing output graph or node list yields no iterations.
        foreach (OutputNodeDto node in snapshot.OutputGraph?.Nodes ?? [])
        {
            RtmpConfigDto? rtmp = node.Rtmp;
            if (rtmp is null)
            {
                continue;
            }

            if (!string.IsNullOrEmpty(rtmp.StreamKey) ||
                Output.StreamingEndpointPersistencePolicy.ContainsSensitiveData(rtmp.Url))
            {
                throw new InvalidOperationException(
                    "Project snapshot contains inline streaming credentials. Configure an IProjectSnapshotProtector before serialization.");
            }
        }
    }
}
