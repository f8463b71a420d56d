using FluentAssertions;
using CallaVia.Studio.Engine.Windows.Components;

namespace CallaVia.Studio.Engine.Windows.Tests;

public class GpuFaultClassifierTests
{
    /// <summary>
    /// The reason HRESULT is checked before the operation HRESULT and the removed event, so a known
    /// failed reason decides the kind even though the operation code is also a failure and no event
    /// is signaled.
    /// </summary>
    [Theory]
    [InlineData(unchecked((int)0x887A0005), GpuFaultKind.DeviceRemoved)]
    [InlineData(unchecked((int)0x887A0006), GpuFaultKind.DeviceHung)]
    [InlineData(unchecked((int)0x887A0007), GpuFaultKind.DeviceReset)]
    [InlineData(unchecked((int)0x887A0020), GpuFaultKind.DriverInternalError)]
    [InlineData(unchecked((int)0x887A0001), GpuFaultKind.InvalidCall)]
    public void Classify_ReasonHReturnsKnownFaultKind_BeforeEventFallback(int hresult, GpuFaultKind expectedKind)
    {
        // The operation HRESULT here is a failure that maps to no known device fault, so the kind
        // can only come from the reason HRESULT.
        var diagnostic = GpuFaultClassifier.Classify(
            GpuFaultOperation.Present,
            operationHResult: unchecked((int)0x8000000B),
            deviceRemovedReasonHResult: hresult,
            deviceRemovedEventSignaled: false);

        diagnostic.Kind.Should().Be(expectedKind);
        diagnostic.EvidenceSource.Should().Be(GpuFaultEvidenceSource.DeviceRemovedReasonHResult);
        diagnostic.RequiresRecovery.Should().BeTrue();
        diagnostic.Operation.Should().Be(GpuFaultOperation.Present);
        diagnostic.OperationHResult.Should().Be(unchecked((int)0x8000000B));
        diagnostic.DeviceRemovedReasonHResult.Should().Be(hresult);
        diagnostic.DeviceRemovedEventSignaled.Should().BeFalse();
    }

    /// <summary>
    /// With no reason HRESULT, a known failed operation HRESULT outranks a signaled removed event,
    /// so the evidence source is the operation and not the event.
    /// </summary>
    [Theory]
    [InlineData(unchecked((int)0x887A0006), GpuFaultKind.DeviceHung)]
    [InlineData(unchecked((int)0x887A0001), GpuFaultKind.InvalidCall)]
    public void Classify_KnownOperationHResultReturnsKnownFaultKind_WhenReasonHIsUnavailable(
        int operationHResult,
        GpuFaultKind expectedKind)
    {
        var diagnostic = GpuFaultClassifier.Classify(
            GpuFaultOperation.Flush,
            operationHResult,
            deviceRemovedReasonHResult: null,
            deviceRemovedEventSignaled: true);

        diagnostic.Kind.Should().Be(expectedKind);
        diagnostic.EvidenceSource.Should().Be(GpuFaultEvidenceSource.OperationHResult);
        diagnostic.RequiresRecovery.Should().BeTrue();
        diagnostic.DeviceRemovedEventSignaled.Should().BeTrue();
    }

    /// <summary>
    /// A failed reason HRESULT that maps to no known kind still wins over the operation HRESULT,
    /// including one that would otherwise classify as invalid call.
    /// </summary>
    [Theory]
    [InlineData(unchecked((int)0x80004005))]
    [InlineData(unchecked((int)0x887A0001))]
    public void Classify_UnknownFailedReasonHReturnsUnknownDeviceLoss_EvenWhenOperationHResultLooksLikeAppFault(
        int operationHResult)
    {
        // This value is negative, so it counts as a failure, but it matches none of the
        // classifier's known constants.
        var unknownDeviceReason = unchecked((int)0x887A0002);

        var diagnostic = GpuFaultClassifier.Classify(
            GpuFaultOperation.Flush,
            operationHResult,
            unknownDeviceReason,
            deviceRemovedEventSignaled: true);

        diagnostic.Kind.Should().Be(GpuFaultKind.UnknownDeviceLoss);
        diagnostic.EvidenceSource.Should().Be(GpuFaultEvidenceSource.DeviceRemovedReasonHResult);
        diagnostic.RequiresRecovery.Should().BeTrue();
        // UnknownDeviceLoss is not in the application-fault set, so the invalid-call operation
        // code does not mark this as an application fault.
        diagnostic.IndicatesLikelyApplicationFault.Should().BeFalse();
        diagnostic.OperationHResult.Should().Be(operationHResult);
        diagnostic.DeviceRemovedReasonHResult.Should().Be(unknownDeviceReason);
        diagnostic.DeviceRemovedEventSignaled.Should().BeTrue();
    }

    /// <summary>
    /// An operation failure with no known mapping falls through to the event check, so the signaled
    /// event alone decides recovery.
    /// </summary>
    [Fact]
    public void Classify_UnknownFailedOperationHResultWithRemovedEvent_ReturnsRemovedEventRecovery()
    {
        var diagnostic = GpuFaultClassifier.Classify(
            GpuFaultOperation.Present,
            operationHResult: unchecked((int)0x80004005),
            deviceRemovedReasonHResult: null,
            deviceRemovedEventSignaled: true);

        diagnostic.Kind.Should().Be(GpuFaultKind.DeviceRemovedEvent);
        diagnostic.EvidenceSource.Should().Be(GpuFaultEvidenceSource.DeviceRemovedEvent);
        diagnostic.RequiresRecovery.Should().BeTrue();
    }

    /// <summary>
    /// Without a known code, a failed reason or the event, the kind is None, and RequiresRecovery
    /// follows from the kind alone.
    /// </summary>
    [Fact]
    public void Classify_UnknownFailureWithoutDiagnosticEvidence_DoesNotRequestRecovery()
    {
        var diagnostic = GpuFaultClassifier.Classify(
            GpuFaultOperation.Texture2DCreate,
            operationHResult: unchecked((int)0x80004005),
            deviceRemovedReasonHResult: null,
            deviceRemovedEventSignaled: false);

        diagnostic.Kind.Should().Be(GpuFaultKind.None);
        diagnostic.EvidenceSource.Should().Be(GpuFaultEvidenceSource.None);
        diagnostic.RequiresRecovery.Should().BeFalse();
    }

    /// <summary>
    /// A reason HRESULT of zero is not negative and so is not a failure; recovery here comes only
    /// from the signaled event.
    /// </summary>
    [Fact]
    public void Classify_DeviceRemovedEventWithReasonSuccess_ReturnsRemovedEventRecovery()
    {
        var diagnostic = GpuFaultClassifier.Classify(
            GpuFaultOperation.Flush,
            operationHResult: null,
            deviceRemovedReasonHResult: 0,
            deviceRemovedEventSignaled: true);

        diagnostic.Kind.Should().Be(GpuFaultKind.DeviceRemovedEvent);
        diagnostic.EvidenceSource.Should().Be(GpuFaultEvidenceSource.DeviceRemovedEvent);
        diagnostic.RequiresRecovery.Should().BeTrue();
        diagnostic.DeviceRemovedEventSignaled.Should().BeTrue();
    }

    /// <summary>
    /// InvalidCall still requests recovery, because RequiresRecovery is true for any kind other
    /// than None, while also being flagged as a likely application fault.
    /// </summary>
    [Fact]
    public void Classify_AppOwnedResourceErrorWithoutFaultEvidence_ReportsLikelyApplicationFault()
    {
        var diagnostic = GpuFaultClassifier.Classify(
            GpuFaultOperation.Texture2DCreate,
            operationHResult: unchecked((int)0x887A0001),
            deviceRemovedReasonHResult: null,
            deviceRemovedEventSignaled: false);

        diagnostic.Kind.Should().Be(GpuFaultKind.InvalidCall);
        diagnostic.EvidenceSource.Should().Be(GpuFaultEvidenceSource.OperationHResult);
        diagnostic.RequiresRecovery.Should().BeTrue();
        diagnostic.IndicatesLikelyApplicationFault.Should().BeTrue();
    }

    /// <summary>
    /// The HRESULT fields are nullable, so record equality treats an unavailable value and zero as
    /// different.
    /// </summary>
    [Fact]
    public void Diagnostic_Equality_DistinguishesNullFromZero()
    {
        var nullHResults = new GpuFaultDiagnostic(
            GpuFaultOperation.Flush,
            operationHResult: null,
            deviceRemovedReasonHResult: null,
            deviceRemovedEventSignaled: false,
            GpuFaultKind.None,
            GpuFaultEvidenceSource.None);
        var zeroHResults = new GpuFaultDiagnostic(
            GpuFaultOperation.Flush,
            operationHResult: 0,
            deviceRemovedReasonHResult: 0,
            deviceRemovedEventSignaled: false,
            GpuFaultKind.None,
            GpuFaultEvidenceSource.None);

        nullHResults.Equals(zeroHResults).Should().BeFalse();
    }
}
