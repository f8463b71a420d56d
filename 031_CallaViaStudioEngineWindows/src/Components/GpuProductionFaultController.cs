using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Windows.Compositor;
using CallaVia.Studio.Engine.Windows.Components.Audio;
using CallaVia.Studio.Engine.Windows.Components.Platform;
using CallaVia.Studio.Engine.Windows.Components.Streaming;
using CallaVia.Studio.Engine.Windows.Diagnostics;
using CallaVia.Studio.Engine.Windows.Interfaces;
using CallaVia.Studio.Engine.Windows.Model3D;
using CallaVia.Studio.Engine.Windows.Output;
using Vortice.Direct3D11;
using Vortice.DXGI;
using CoreVideoRotation = CallaVia.Studio.Core.Media.VideoRotation;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Recovery lifecycle of the shared GPU device, from a healthy device through loss, quiescing,
/// rebuilding and restoring; Fatal and Disposed sit outside that sequence.
/// </summary>
internal enum GpuDeviceRecoveryState
{
    Healthy,
    Lost,
    Quiescing,
    Rebuilding,
    Restoring,
    Fatal,
    Disposed,
}

/// <summary>
/// Classifies how a device loss showed itself; None means no loss was classified.
/// </summary>
internal enum GpuFaultKind
{
    None,
    DeviceRemoved,
    DeviceReset,
    DeviceHung,
    DriverInternalError,
    InvalidCall,
    DeviceRemovedEvent,
    UnknownDeviceLoss,
}

internal enum GpuFaultOperation
{
    Unknown,
    Render,
    Nv12Conversion,
    MapReadback,
    CopyResource,
    AcquireKeyedMutex,
    ReleaseKeyedMutex,
    SharedOutput,
    SourceUpload,
    Present,
    EncoderSubmit,
    DeviceRemovedEvent,
    Flush,
    Texture2DCreate,
    Playback,
}

/// <summary>
/// Records where the fault evidence came from: the failing call's HRESULT, the device-removed
/// reason query, or the removed event.
/// </summary>
internal enum GpuFaultEvidenceSource
{
    None,
    OperationHResult,
    DeviceRemovedReasonHResult,
    DeviceRemovedEvent,
}

/// <summary>
/// Outcome of one recovery request; stale and non-loss faults are ignored rather than failed.
/// </summary>
internal enum GpuRecoveryDisposition
{
    Recovered,
    StaleIgnored,
    NotDeviceLossIgnored,
    Failed,
    Cancelled,
}

/// <summary>
/// Each participant call made through an IGpuRecoveryExecutor is tagged with one of these phases.
/// </summary>
internal enum GpuRecoveryPhase
{
    AdmissionClose,
    Quiesce,
    GenerationDrain,
    Release,
    OldOwnerDispose,
    CandidateCreate,
    CandidateValidate,
    Rebuild,
    Restore,
    Probe,
    Publication,
    Rollback,
    CandidateDispose,
    Shutdown,
}

internal interface IGpuRecoveryCandidateFactory<TDevice>
    where TDevice : class
{
    /// <summary>
    /// Generation and attempt identify the candidate, so a retry for the same generation can be
    /// told apart from the first try.
    /// </summary>
    Task<GpuRecoveryCandidate<TDevice>> CreateAsync(long generation, int attempt, CancellationToken cancellationToken);
}

internal interface IGpuRecoveryExecutor
{
    Task InvokeAsync(
        string participantId,
        GpuRecoveryPhase phase,
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken);
}

/// <summary>
/// Dependencies name other participants by Id, and PhaseTimeout bounds each phase call.
/// </summary>
internal interface IGpuRecoveryParticipant<TDevice>
    where TDevice : class
{
    string Id { get; }

    IReadOnlyList<string> Dependencies { get; }

    IGpuRecoveryExecutor Executor { get; }

    TimeSpan PhaseTimeout { get; }

    Task QuiesceAsync(GpuRecoveryRetireContext context, CancellationToken cancellationToken);

    Task ReleaseAsync(GpuRecoveryRetireContext context, CancellationToken cancellationToken);

    Task RebuildAsync(GpuRecoveryBuildContext<TDevice> context, CancellationToken cancellationToken);

    Task RestoreAsync(GpuRecoveryBuildContext<TDevice> context, CancellationToken cancellationToken);

    Task RollbackAsync(GpuRecoveryBuildContext<TDevice> context, CancellationToken cancellationToken);
}

internal interface IGpuRecoveryProbe<TDevice>
    where TDevice : class
{
    Task ProbeAsync(GpuRecoveryBuildContext<TDevice> context, CancellationToken cancellationToken);
}

internal interface IGpuRecoveryPublicationBoundary<TDevice>
    where TDevice : class
{
    Task BeforePublishAsync(GpuRecoveryBuildContext<TDevice> context, CancellationToken cancellationToken);
}

/// <summary>
/// The delay is injected so retry back-off can run without real waiting.
/// </summary>
internal interface IGpuRecoveryRetryClock
{
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}

internal interface ID3D11DeviceRemovedEventFailedCleanupOwner
{
    bool TryCleanup();
}

/// <summary>
/// Register returns a cookie that must be handed back to Unregister.
/// </summary>
internal interface ID3D11DeviceRemovedEventNative : IDisposable
{
    int Register(EventWaitHandle removedEvent);

    void Unregister(int cookie);

    int? GetDeviceRemovedReasonHResult();
}

/// <summary>
/// Event and waiter-thread creation are injected so the removed-event watcher can run without a
/// real device.
/// </summary>
internal interface ID3D11DeviceRemovedEventResourceFactory
{
    EventWaitHandle CreateEvent();

    Thread CreateWaiter(ThreadStart waiterMain, string name);
}
