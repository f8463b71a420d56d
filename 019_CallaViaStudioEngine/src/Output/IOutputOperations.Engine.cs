/*
 * Defines an immutable per-bus metrics record with a bus id and epoch, peak level, clipped and
 * non-finite sample counts, limiter overload and gain, output latency and a loudness reading.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using CallaVia.Studio.Domain.Output;
using CallaVia.Studio.Core.Diagnostics;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Engine.Projection.Overlay;

namespace CallaVia.Studio.Engine.Output;

public readonly record struct AudioBusMetrics(string BusId, long Epoch, float Peak, long ClippedSamples, long NonFiniteSamples, long LimiterOverloadFrames, double LimiterGain, long OutputLatencyNs, LoudnessReading Loudness)
{
    /// <summary>
    /// This property sits outside the positional constructor, so it stays false unless an
    /// initializer or with-expression sets it.
    /// </summary>
    public bool PeakOverflow { get; init; }
}
