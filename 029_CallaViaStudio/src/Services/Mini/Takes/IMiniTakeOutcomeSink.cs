/*
 * Receives take outcomes. The success calls take a session generation and a take id, while Failed
 * takes the runtime effect envelope, a failure code and the exception.
 */
using CallaVia.Studio.Domain.Mini.Takes;
using CallaVia.Studio.Services.Mini.Runtime;

namespace CallaVia.Studio.Services.Mini.Takes;

internal interface IMiniTakeOutcomeSink
{
    void CountdownElapsed(long sessionGeneration, MiniTakeId takeId);
    void RecordingStarted(long sessionGeneration, MiniTakeId takeId);
    void PublicationSucceeded(long sessionGeneration, MiniTakeId takeId);
    void RejectionSucceeded(long sessionGeneration, MiniTakeId takeId);
    void Failed(MiniScenarioRuntimeEffectEnvelope effect, MiniTakeFailureCode failureCode, Exception exception);
}
