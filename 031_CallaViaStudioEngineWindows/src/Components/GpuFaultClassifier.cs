/*
 * Turns raw DXGI HRESULTs, or those carried by an exception chain, into a GpuFaultDiagnostic that
 * records the evidence, the chosen fault kind and which evidence decided it. Classify(exception)
 * reads HRESULTs off the top exception through ClassifyCarrier. When that alone asks for no
 * recovery, it walks inner and aggregated exceptions depth-first until one does. Every path ends
 * in the HRESULT overload, which checks a failed device-removed reason first, then a known failing
 * operation code, then the removed-event flag. Any Kind other than None makes RequiresRecovery
 * true.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Wraps a raw monitored-operation HRESULT and optional DeviceRemovedReason HRESULT using primitive types only,
/// so this diagnostic model has no D3D11 SDK dependency.
/// <see cref="OperationHResult"/> and <see cref="DeviceRemovedReasonHResult"/> use nullable ints to
/// distinguish unavailable raw values from zero.
/// </summary>
internal readonly record struct GpuFaultDiagnostic
{
    /// <summary>
    /// Stores every argument unchanged; the generated record equality compares all six values, so a
    /// null HResult and a 0 HResult give unequal diagnostics.
    /// </summary>
    internal GpuFaultDiagnostic(
        GpuFaultOperation operation,
        int? operationHResult,
        int? deviceRemovedReasonHResult,
        bool deviceRemovedEventSignaled,
        GpuFaultKind kind,
        GpuFaultEvidenceSource evidenceSource)
    {
        Operation = operation;
        OperationHResult = operationHResult;
        DeviceRemovedReasonHResult = deviceRemovedReasonHResult;
        DeviceRemovedEventSignaled = deviceRemovedEventSignaled;
        Kind = kind;
        EvidenceSource = evidenceSource;
    }

    internal GpuFaultOperation Operation { get; }

    internal int? OperationHResult { get; }

    internal int? DeviceRemovedReasonHResult { get; }

    internal bool DeviceRemovedEventSignaled { get; }

    internal GpuFaultKind Kind { get; }

    internal GpuFaultEvidenceSource EvidenceSource { get; }

    /// <summary>Whether this diagnostic should request hard-fault recovery.</summary>
    internal bool RequiresRecovery => Kind != GpuFaultKind.None;

    /// <summary>Whether the raw failure looks like an application/resource error rather than device loss.</summary>
    internal bool IndicatesLikelyApplicationFault => Kind is GpuFaultKind.InvalidCall or GpuFaultKind.DeviceHung;

    /// <summary>
    /// Null prints as "unavailable"; a negative int prints in two's-complement hex, e.g.
    /// unchecked((int)0x887A0005) as 0x887A0005.
    /// </summary>
    private static string FormatHResult(int? hresult) => hresult is null ? "unavailable" : $"0x{hresult.Value:X8}";
}

/// <summary>
/// Pure DXGI HRESULT classifier. Failed DeviceRemovedReason HRESULTs take precedence over operation
/// HRESULTs because D3D11 Present can surface secondary application-shaped codes after device loss.
/// </summary>
internal static class GpuFaultClassifier
{
    /// <summary>
    /// These codes have the high bit set, so they are stored as negative ints through unchecked
    /// casts; that negative sign is what IsFailure tests.
    /// </summary>
    private const int DxgiErrorInvalidCall = unchecked((int)0x887A0001);
    private const int DxgiErrorDeviceRemoved = unchecked((int)0x887A0005);
    private const int DxgiErrorDeviceHung = unchecked((int)0x887A0006);
    private const int DxgiErrorDeviceReset = unchecked((int)0x887A0007);
    private const int DxgiErrorDriverInternalError = unchecked((int)0x887A0020);

    internal static GpuFaultDiagnostic Classify(
        GpuFaultOperation operation,
        Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var diagnostic = ClassifyCarrier(operation, exception);
        // Descends only when the top exception needs no recovery and has children; a plain
        // exception with no InnerException is returned as classified.
        if (diagnostic.RequiresRecovery || (exception.InnerException is null && exception is not AggregateException))
        {
            return diagnostic;
        }

        var pending = new Stack<Exception>();
        // Reference equality marks visited exceptions, so a cycle or an exception reached twice
        // through aggregates is classified once and the loop terminates.
        var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance) { exception };
        PushChildren(exception, pending);

        // The first descendant whose classification needs recovery wins, even if a later sibling
        // holds stronger evidence.
        while (pending.TryPop(out var candidate))
        {
            if (!seen.Add(candidate))
            {
                continue;
            }

            var candidateDiagnostic = ClassifyCarrier(operation, candidate);
            if (candidateDiagnostic.RequiresRecovery)
            {
                return candidateDiagnostic;
            }

            PushChildren(candidate, pending);
        }

        // Reached only when nothing needed recovery, so the top exception's own diagnostic, with
        // Kind None, is returned.
        return diagnostic;
    }

    private static GpuFaultDiagnostic ClassifyCarrier(
        GpuFaultOperation operation,
        Exception exception)
    {
        // Output exceptions supply both the operation and reason HRESULTs; any other exception
        // contributes only Exception.HResult with no reason. The removed-event flag is left at its
        // default of false here.
        return exception switch
        {
            Engine.Output.GpuOutputNativeFailureException output => Classify(
                operation,
                output.RawHResult,
                output.DeviceRemovedReasonHResult),
            Engine.Output.GpuOutputCapabilityException outputCapability => Classify(
                operation,
                outputCapability.Diagnostic.RawHResult,
                outputCapability.Diagnostic.DeviceRemovedReasonHResult),
            _ => Classify(operation, exception.HResult, null)
        };
    }

    private static void PushChildren(Exception exception, Stack<Exception> pending)
    {
        if (exception is AggregateException aggregate)
        {
            // Pushing in reverse makes InnerExceptions[0] pop first, so siblings are visited in
            // list order; an aggregate's own InnerException is not pushed separately.
            for (var index = aggregate.InnerExceptions.Count - 1; index >= 0; index--)
            {
                pending.Push(aggregate.InnerExceptions[index]);
            }

            return;
        }

        if (exception.InnerException is { } inner)
        {
            pending.Push(inner);
        }
    }

    internal static GpuFaultDiagnostic Classify(
        GpuFaultOperation operation,
        int? operationHResult,
        int? deviceRemovedReasonHResult,
        bool deviceRemovedEventSignaled = false)
    {
        // A failing reason outranks everything, e.g. reason 0x887A0005 with operation 0x887A0001
        // yields DeviceRemoved, not InvalidCall; a null or non-negative reason falls through.
        if (IsFailure(deviceRemovedReasonHResult))
        {
            return Create(
                operation,
                operationHResult,
                deviceRemovedReasonHResult,
                deviceRemovedEventSignaled,
                ClassifyFailedDeviceReason(deviceRemovedReasonHResult!.Value),
                GpuFaultEvidenceSource.DeviceRemovedReasonHResult);
        }

        // A failing operation code counts only if it is one of the five known codes; any other
        // negative code falls through to the event check.
        if (IsFailure(operationHResult) && ClassifyKnownDeviceFault(operationHResult!.Value) is { } operationKind and not GpuFaultKind.None)
        {
            return Create(
                operation,
                operationHResult,
                deviceRemovedReasonHResult,
                deviceRemovedEventSignaled,
                operationKind,
                GpuFaultEvidenceSource.OperationHResult);
        }

        // The event alone still requests recovery, even when the reason HRESULT reported success
        // (0).
        if (deviceRemovedEventSignaled)
        {
            return Create(
                operation,
                operationHResult,
                deviceRemovedReasonHResult,
                deviceRemovedEventSignaled,
                GpuFaultKind.DeviceRemovedEvent,
                GpuFaultEvidenceSource.DeviceRemovedEvent);
        }

        // With no usable evidence, Kind None leaves RequiresRecovery false.
        return Create(
            operation,
            operationHResult,
            deviceRemovedReasonHResult,
            deviceRemovedEventSignaled,
            GpuFaultKind.None,
            GpuFaultEvidenceSource.None);
    }

    private static GpuFaultDiagnostic Create(
        GpuFaultOperation operation,
        int? operationHResult,
        int? deviceRemovedReasonHResult,
        bool deviceRemovedEventSignaled,
        GpuFaultKind kind,
        GpuFaultEvidenceSource evidenceSource)
    {
        return new GpuFaultDiagnostic(
            operation,
            operationHResult,
            deviceRemovedReasonHResult,
            deviceRemovedEventSignaled,
            kind,
            evidenceSource);
    }

    /// <summary>
    /// A failed reason that matches no known code still means device loss, so it maps to
    /// UnknownDeviceLoss rather than None and still requests recovery.
    /// </summary>
    private static GpuFaultKind ClassifyFailedDeviceReason(int hresult)
    {
        if (ClassifyKnownDeviceFault(hresult) is { } kind and not GpuFaultKind.None)
        {
            return kind;
        }

        return GpuFaultKind.UnknownDeviceLoss;
    }

    private static GpuFaultKind ClassifyKnownDeviceFault(int hresult) => hresult switch
    {
        DxgiErrorDeviceRemoved => GpuFaultKind.DeviceRemoved,
        DxgiErrorDeviceReset => GpuFaultKind.DeviceReset,
        DxgiErrorDeviceHung => GpuFaultKind.DeviceHung,
        DxgiErrorInvalidCall => GpuFaultKind.InvalidCall,
        DxgiErrorDriverInternalError => GpuFaultKind.DriverInternalError,
        _ => GpuFaultKind.None
    };

    private static bool IsFailure(int? hresult)
    {
        // Null counts as not failed; 0 and positive values are successes under the HRESULT sign
        // rule.
        return hresult is < 0;
    }

    private static string FormatHResult(int? hresult) => hresult is null ? "unavailable" : $"0x{hresult.Value:X8}";
}
