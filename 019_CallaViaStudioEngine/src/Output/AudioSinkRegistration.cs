/*
 * Pairs a required audio output sink with an optional label, media admission gate and metrics
 * session.
 */
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Output;

internal readonly record struct AudioSinkRegistration(
    IAudioOutputSink Sink,
    string? Label = null,
    OutputMediaAdmissionGate? MediaAdmission = null,
    OutputRuntimeMetricsSession? RuntimeMetrics = null);
