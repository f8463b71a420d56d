using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.Windows.Components;

namespace CallaVia.Studio.Services;

/// <summary>
/// Normalized proof that one native Direct3D device has been removed.
/// </summary>
internal sealed record GpuDeviceLossFault(
    GpuDeviceSnapshot Device,
    GpuFaultDiagnostic Diagnostic,
    string? ReasonQueryFailure,
    string? AdapterName,
    int AdapterIndex,
    uint AdapterVendorId,
    int DetectionThreadId);
