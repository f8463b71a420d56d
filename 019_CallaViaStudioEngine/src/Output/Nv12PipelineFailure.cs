/*
 * Pairs a pipeline failure kind with the exception that caused it.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Output;

public readonly record struct Nv12PipelineFailure(
    Nv12PipelineFailureKind Kind, Exception Exception);
