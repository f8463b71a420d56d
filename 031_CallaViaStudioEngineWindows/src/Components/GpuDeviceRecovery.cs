using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Observable recovery state ordered by a monotonic sequence number.
/// </summary>
internal sealed record GpuRecoveryEvent(
    long Sequence
    , long RecoveryId
    , string Code
    , long Generation
    , string Source
    , GpuFaultDiagnostic Fault
    , GpuRecoveryFailure Failure
);

/// <summary>
/// Immutable result of one recovery attempt.
/// </summary>
internal sealed record GpuRecoveryOutcome(
    GpuRecoveryDisposition Disposition
    , long OldGeneration
    , long NewGeneration
    , long RecoveryId
    , GpuFaultDiagnostic Fault
    , IReadOnlyList<GpuRecoveryFailure> Failures
    , string Detail
);

/// <summary>
/// Context describing the generation being retired during a recovery.
/// </summary>
internal sealed record GpuRecoveryRetireContext(
    long RecoveryId
    , long Generation
    , string Source
    , GpuFaultDiagnostic Fault
);

/// <summary>
/// Context for the candidate build step. The device is passed as a value rather
/// than inferred from an ambient current state.
/// </summary>
internal sealed record GpuRecoveryBuildContext<TDevice>(
    long RecoveryId
    , long Generation
    , string DeviceIdentity
    , TDevice Device
    , string Source
    , GpuFaultDiagnostic Fault
) where TDevice : class;

/// <summary>
/// Immutable pipeline policy for recovery. The generation drain deadline must be
/// positive and representable by <c>Task.WaitAsync(TimeSpan)</c> and therefore
/// no greater than 2^32-2 milliseconds.
/// </summary>
internal sealed class GpuDeviceRecoveryOptions
{
    /// <summary>
    /// Builds an immutable policy, enumerating the delay sequence exactly once.
    /// Each item is the local sleep before one recovery attempt.
    /// </summary>
    internal GpuDeviceRecoveryOptions(
        IEnumerable<TimeSpan> retryDelays,
        TimeSpan? generationDrainTimeout = null
    )
    {
        ArgumentNullException.ThrowIfNull(retryDelays);
        // Copied once so a lazy or changing sequence cannot change the policy later; an empty
        // sequence is allowed.
        TimeSpan[] delays = retryDelays.ToArray();
        // Zero or negative delays are rejected so every attempt is preceded by a real wait.
        if (delays.Any(delay => delay <= TimeSpan.Zero)) {
            throw new ArgumentOutOfRangeException(
                nameof(retryDelays)
                , "Every GPU recovery retry delay must be positive."
            );
        }

        // With no deadline given, a drain waits up to 30 seconds.
        TimeSpan deadline = generationDrainTimeout ?? TimeSpan.FromSeconds(30);
        // Task.WaitAsync accepts at most 4294967294 milliseconds, about 49.7 days; a deadline
        // beyond that would fail later, during recovery rather than here.
        if (deadline <= TimeSpan.Zero
            || deadline.TotalMilliseconds > uint.MaxValue - 1) {
            throw new ArgumentOutOfRangeException(
                nameof(generationDrainTimeout)
                , "The GPU generation drain deadline must be finite, positive and supported by Task.WaitAsync."
            );
        }

        RetryDelays = delays;
        GenerationDrainTimeout = deadline;
    }

    internal IReadOnlyList<TimeSpan> RetryDelays { get; }

    internal TimeSpan GenerationDrainTimeout { get; }
}

/// <summary>
/// Candidate for one future generation. Repeated disposal observes the first
/// shared teardown of the native owner.
/// </summary>
internal sealed class GpuRecoveryCandidate<TDevice> : IAsyncDisposable
where TDevice : class
{
    private readonly IAsyncDisposable _nativeOwner;
    private readonly object _disposeGate = new();
    private Task? _disposeTask;

    internal GpuRecoveryCandidate(
        long generation
        , string deviceIdentity
        , TDevice device
        , IAsyncDisposable nativeOwner
        , bool isUsable = true
    )
    {
        // Generation zero is allowed; only negative values are rejected.
        ArgumentOutOfRangeException.ThrowIfNegative(generation);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceIdentity);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(nativeOwner);
        Generation = generation;
        DeviceIdentity = deviceIdentity;
        Device = device;
        _nativeOwner = nativeOwner;
        // A candidate may be built unusable and still owns its native resources, so it must be
        // disposed either way.
        IsUsable = isUsable;
    }

    internal long Generation { get; }

    internal string DeviceIdentity { get; }

    internal TDevice Device { get; }

    internal bool IsUsable { get; }

    internal bool IsDisposeStarted
    {
        // Read under the gate so it agrees with the assignment in DisposeAsync.
        get { lock (_disposeGate) return _disposeTask is not null; }
    }

    public ValueTask DisposeAsync()
    {
        Task task;
        lock (_disposeGate) {
            // The teardown task is created at most once under the gate, so every caller awaits the
            // same native disposal and sees its failure instead of starting a second teardown.
            task = _disposeTask ??= DisposeCoreAsync();
        }
        return new(task);
    }

    private async Task DisposeCoreAsync()
    {
        await _nativeOwner.DisposeAsync().ConfigureAwait(false);
    }
}

/// <summary>
/// Immutable published generation receipt. The device inside each token is a
/// leased backing object.
/// </summary>
internal sealed class GpuPublishedGeneration<TDevice>
where TDevice : class
{
    private readonly GpuGenerationLeaseSource _leaseSource;
    private readonly TDevice _device;

    internal GpuPublishedGeneration(
        long generation
        , string deviceIdentity
        , TDevice device
        , GpuGenerationLeaseSource leaseSource
    )
    {
        Generation = generation;
        DeviceIdentity = deviceIdentity;
        _device = device;
        _leaseSource = leaseSource;
    }

    internal long Generation { get; }

    internal string DeviceIdentity { get; }

    /// <summary>
    /// Reflects the shared lease source, so every receipt of this generation reports the same
    /// state.
    /// </summary>
    internal bool IsPoisoned => _leaseSource.IsPoisoned;

    /// <returns>
    /// An access scope if a lease could be acquired, otherwise null. The access
    /// must wrap the entire dependent operation.
    /// </returns>
    internal GpuGenerationAccess<TDevice>? TryAcquire(string ownerIdentity)
    {
        // Null here means the source no longer grants leases for this generation, such as after it
        // is poisoned or retired.
        GpuGenerationLease? lease = _leaseSource.TryAcquire(ownerIdentity);
        return lease is null
            ? null
            : new GpuGenerationAccess<TDevice>(lease, lease.CreateToken(_device));
    }
}

/// <summary>
/// One active holder of a published generation lease. Keep it alive for the full
/// dependent operation and dispose it when that operation completes.
/// </summary>
internal sealed class GpuGenerationAccess<TDevice> : IDisposable
where TDevice : class
{
    private readonly GpuGenerationLease _lease;
    private readonly GpuGenerationToken<TDevice> _token;
    private int _disposed;

    internal GpuGenerationAccess(GpuGenerationLease lease, GpuGenerationToken<TDevice> token)
    {
        _lease = lease;
        _token = token;
    }

    /// <summary>
    /// Validates the received generation while an operation lease is held, then
    /// invokes the caller's synchronous graphics method.
    /// </summary>
    internal void Execute(long publishedGeneration, Action operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // A lease disposed after this check is caught below: its source refuses new leases once
        // the generation is retired, so the operation lease fails and a stale-generation error is
        // thrown.
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
        using GpuGenerationLease guard = _lease.Source.TryAcquire(_lease.OwnerIdentity + ":operation")
            ?? throw new StaleGpuGenerationException(
                _lease.Generation
                , publishedGeneration
                , _lease.OwnerIdentity);
        // The token is checked only after the operation lease is held, so the generation cannot be
        // retired between validation and the graphics call.
        _token.Use(publishedGeneration);
        operation();
    }

    /// <summary>
    /// Variant for asynchronous operations. The operation lease is held until the
    /// returned task completes.
    /// </summary>
    internal async Task ExecuteAsync(
        long publishedGeneration
        , Func<CancellationToken, Task> operation
        , CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(operation);
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);

        // The operation lease is taken before the first await and released in the finally block,
        // so a drain of this generation waits for the whole asynchronous operation, including its
        // continuations.
        GpuGenerationLease? operationLease = _lease.Source.TryAcquire(
            _lease.OwnerIdentity + ":async-operation")
            ?? throw new StaleGpuGenerationException(
                _lease.Generation
                , publishedGeneration
                , _lease.OwnerIdentity);
        try {
            _token.Use(publishedGeneration);
            await operation(cancellationToken).ConfigureAwait(false);
        } finally {
            operationLease?.Dispose();
        }
    }

    public void Dispose()
    {
        // Exchange lets only the first of concurrent or repeated disposals release the lease;
        // later calls do nothing.
        if (Interlocked.Exchange(ref _disposed, value: 1) == 0) {
            _lease.Dispose();
        }
    }
}

/// <summary>
/// A failed clean-room validation attempt.
/// </summary>
internal sealed class GpuCandidateValidationException(string message) : InvalidOperationException(message);

/// <summary>
/// Raised before a recovery could try to mint a new nonnegative generation after
/// Int64 has no further successor.
/// </summary>
internal sealed class GpuGenerationOverflowException(long generation)
    : InvalidOperationException($"GPU generation {generation} cannot recover because Int64 has no successor.")
{
    /// <summary>
    /// The generation that had no successor, which is Int64.MaxValue when raised as its summary
    /// describes.
    /// </summary>
    internal long Generation { get; } = generation;
}

/// <summary>Thrown to device owners when cleanup has not been proven safe and
/// the generation therefore remains poisoned with its native ownership.</summary>
internal sealed class GpuRecoveryOwnershipRetainedException(
    long generation
    , IReadOnlyList<GpuRecoveryFailure> failures
) : InvalidOperationException(
    $"GPU generation {generation} native ownership is retained because " +
    "quiesce/release/dispose did not complete safely."
)
{
    internal long Generation { get; } = generation;

    /// <summary>
    /// The failures that kept cleanup from being proven safe, for the device owner to inspect.
    /// </summary>
    internal IReadOnlyList<GpuRecoveryFailure> Failures { get; } = failures;
}
