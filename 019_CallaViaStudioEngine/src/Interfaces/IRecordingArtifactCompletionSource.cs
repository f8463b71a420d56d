/*
 * Raises an event carrying the artifact bundle when a recording completes.
 */
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Interfaces;

public interface IRecordingArtifactCompletionSource
{
    event Action<RecordingArtifactBundle>? RecordingArtifactsCompleted;
}
