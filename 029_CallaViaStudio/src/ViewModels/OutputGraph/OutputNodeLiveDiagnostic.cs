/*
 * Immutable record pairing a message with an optional, possibly null, capability diagnostic.
 */
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.ViewModels.OutputGraph;

public sealed record OutputNodeLiveDiagnostic(
    string Message,
    GpuOutputCapabilityDiagnostic? CapabilityDiagnostic);
