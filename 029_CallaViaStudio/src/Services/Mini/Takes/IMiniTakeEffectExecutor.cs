/*
 * Defines how a Mini scenario runtime effect is carried out and its outcomes reported to a sink,
 * plus a hook for cancelling a take's countdown.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using CallaVia.Studio.Domain.Mini.Takes;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services.Mini.Runtime;

namespace CallaVia.Studio.Services.Mini.Takes;

internal interface IMiniTakeEffectExecutor
{
    ValueTask ExecuteAsync(
        MiniScenarioRuntimeEffectEnvelope effect,
        IMiniTakeOutcomeSink outcomes,
        CancellationToken cancellationToken);

    /// <summary>
    /// Implementations without countdowns can leave this alone, because the default body does
    /// nothing.
    /// </summary>
    void CancelCountdown(long sessionGeneration, MiniTakeId takeId)
    {
    }
}
