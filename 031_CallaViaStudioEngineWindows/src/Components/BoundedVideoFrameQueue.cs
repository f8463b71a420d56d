/*
 * Gives video frames a bounded, non-blocking hand-off from producers to one encoder-side consumer.
 * Every submission first takes one of `capacity` admission slots, which stays taken until a
 * consumer dequeues the frame or the submission is rejected or cancelled. CPU frames are copied
 * into pooled buffers only after a slot is won. GPU frames are reserved first and committed later;
 * a committed frame carries a versioned lease on a shared surface, which is either transferred or
 * handed back through a retried return callback. Dispose closes admission and drains queued
 * frames, then waits for outstanding reservations and surface returns before disposing the
 * primitives.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components
{
    /// <summary>
    /// Adds bounded back-pressure while preserving the capacity requested by the
    /// shared output encoder configuration.
    /// </summary>
    internal sealed class BoundedVideoFrameQueue : IDisposable
    {
        /// <summary>
        /// The flag is bit 30 of `_admissionState` and the low 30 bits count admission owners.
        /// TryEnterAdmission throws once the count reaches `AdmissionCountMask`, so an increment
        /// can never carry into the flag.
        /// </summary>
        private const int AdmissionClosed = 1 << 30;
        private const int AdmissionCountMask = AdmissionClosed - 1;
        /// <summary>
        /// Lease entry states. A published lease is held by a queued or consumed frame; a returning
        /// lease waits for its return callback to succeed before it is freed.
        /// </summary>
        private const int LeaseFree = 0;
        private const int LeasePublished = 1;
        private const int LeaseReturning = 2;
        /// <summary>
        /// Pause between calls of a surface return callback that failed or threw. Retries continue
        /// until one succeeds.
        /// </summary>
        private static readonly TimeSpan ReturnRetryDelay = TimeSpan.FromMilliseconds(10);

        private readonly BlockingCollection<VideoFrameItem> _queue;
        /// <summary>
        /// Counts free capacity. Wait(0) claims a slot without blocking, and ReleaseSlot gives it
        /// back when the frame leaves the queue or its reservation is dropped.
        /// </summary>
        private readonly SemaphoreSlim _admissionSlots;
        /// <summary>
        /// Set while the admission count in `_admissionState` is zero. WaitForAdmissionDrain blocks
        /// on it during Dispose.
        /// </summary>
        private readonly ManualResetEventSlim _admissionDrained = new(initialState: true);
        /// <summary>
        /// Set while `_pendingSurfaceReturns` is zero. It is reset and set under `_ownershipLock`
        /// together with that counter.
        /// </summary>
        private readonly ManualResetEventSlim _surfaceReturnsDrained = new(initialState: true);
        private readonly Lock _ownershipLock = new();
        /// <summary>
        /// One entry per GPU reservation, `capacity` in all. A version is stamped when an entry is
        /// taken, so an old handle that still holds the slot number cannot consume or cancel a
        /// newer reservation.
        /// </summary>
        private readonly long[] _reservationVersions;
        private readonly bool[] _reservationActive;
        /// <summary>
        /// Parallel arrays indexed by lease slot and guarded by `_ownershipLock`. The return
        /// callback and the completion source exist only while the entry is not free.
        /// </summary>
        private readonly long[] _leaseVersions;
        private readonly int[] _leaseStates;
        private readonly Func<bool>[] _leaseReturns;
        private readonly TaskCompletionSource[] _leaseCompletions;
        /// <summary>
        /// Number of surface returns started by BeginSurfaceReturn that have not reached
        /// CompleteSurfaceReturn, including detached returns with slot -1.
        /// </summary>
        private int _pendingSurfaceReturns;
        /// <summary>
        /// Holds the closed flag plus the count of admission owners. An owner is a TryReserveSlot
        /// call in progress or a reserved or queued frame that has not yet been released.
        /// </summary>
        private int _admissionState;
        private int _disposed;
        /// <summary>
        /// Frames holding an admission slot, whether reserved, queued or mid-commit. Both this and
        /// the high watermark are published to the runtime metrics session.
        /// </summary>
        private int _reservedOrQueuedFrameCount;
        private int _reservedOrQueuedFrameHighWatermark;
        /// <summary>
        /// Monotonic CPU-path counters, updated with Interlocked and read through the matching
        /// properties.
        /// </summary>
        private long _cpuFramesRejectedBeforeCopy;
        private long _cpuFrameBytesCopied;
        private volatile OutputRuntimeMetricsSession? _runtimeMetrics;

        /// <summary>
        /// Capacity sizes the blocking collection, the semaphore and the reservation table alike. A
        /// value of zero or less throws.
        /// </summary>
        public BoundedVideoFrameQueue(int capacity)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }

            _queue = new BlockingCollection<VideoFrameItem>(capacity);
            _admissionSlots = new SemaphoreSlim(capacity, capacity);
            _reservationVersions = new long[capacity];
            _reservationActive = new bool[capacity];
            // Leases outlive queue slots, because a dequeued frame keeps its lease and an
            // abandoned lease stays in use until its surface return completes. The table is
            // therefore larger: capacity 4 gives 4*2+2 = 10 entries. The checked arithmetic throws
            // OverflowException for very large capacities.
            int leaseCapacity = checked(capacity * 2 + 2);
            _leaseVersions = new long[leaseCapacity];
            _leaseStates = new int[leaseCapacity];
            _leaseReturns = new Func<bool>[leaseCapacity];
            _leaseCompletions = new TaskCompletionSource[leaseCapacity];
        }

        internal int ReservedOrQueuedFrameCount => Volatile.Read(ref _reservedOrQueuedFrameCount);

        internal int ReservedOrQueuedFrameHighWatermark => Volatile.Read(ref _reservedOrQueuedFrameHighWatermark);

        /// <summary>
        /// Counts lease entries in the published or returning state, taking the lock so the scan
        /// sees a consistent table.
        /// </summary>
        internal int LiveSurfaceLeaseCount
        {
            get
            {
                using (_ownershipLock.EnterScope())
                {
                    int count = 0;
                    foreach (int state in _leaseStates)
                    {
                        if (state != LeaseFree)
                        {
                            count++;
                        }
                    }

                    return count;
                }
            }
        }

        internal void AttachRuntimeMetrics(OutputRuntimeMetricsSession session)
        {
            ArgumentNullException.ThrowIfNull(session);
            // Only the first session can attach; a second call throws. The current depth is pushed
            // straight away so the session does not start from empty figures.
            if (Interlocked.CompareExchange(ref _runtimeMetrics, session, null) != null)
            {
                throw new InvalidOperationException("Video frame queue already owns a runtime metrics session.");
            }

            PublishRuntimeDepth();
        }

        /// <summary>
        /// First half of the GPU path. It takes an admission slot and then a reservation table
        /// entry. The returned reservation must later reach CommitReservedGpuFrame or
        /// CancelGpuReservation with the same slot and version, or the admission slot is never
        /// released.
        /// </summary>
        public GpuFrameSubmissionResult TryReserveGpuFrame(
            long captureTimestampNs,
            out GpuFrameReservation reservation,
            CameraProgramTimingStamp cameraTiming = default)
        {
            reservation = default;
            GpuFrameSubmissionResult result = TryReserveSlot();
            if (!result.IsAccepted)
            {
                return result;
            }

            int slot = -1;
            long version = 0;
            using (_ownershipLock.EnterScope())
            {
                for (int index = 0; index < _reservationActive.Length; index++)
                {
                    if (_reservationActive[index])
                    {
                        continue;
                    }

                    slot = index;
                    version = NextVersion(ref _reservationVersions[index]);
                    _reservationActive[index] = true;
                    break;
                }
            }

            // The semaphore grants at most `capacity` slots and the table has `capacity` entries,
            // so normally a free entry exists. If none is free, the admission slot just taken is
            // released before throwing.
            if (slot < 0)
            {
                ReleaseReservation();
                throw new InvalidOperationException("GPU reservation table exhausted although admission capacity was granted.");
            }

            reservation = new GpuFrameReservation(this, slot, version, captureTimestampNs, cameraTiming);
            return GpuFrameSubmissionResult.Accepted();
        }

        /// <summary>
        /// Takes one admission slot whatever the presentation slot count. The count only decides
        /// how many skipped encodes are recorded when the item is rejected.
        /// </summary>
        public bool TryAdd(VideoFrameItem item)
        {
            long presentationCount = item.Presentation?.SlotCount ?? 1;
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(presentationCount);
            if (!TryReserveSlot(presentationCount).IsAccepted)
            {
                return false;
            }

            return CommitReservedItem(item);
        }

        /// <summary>
        /// Reserves first and copies afterwards, so frames rejected for lack of capacity cost no
        /// allocation or copy. Those rejections are counted in `_cpuFramesRejectedBeforeCopy`.
        /// </summary>
        internal bool TryEnqueueCpuFrame(
            ReadOnlySpan<byte> pixels,
            long captureTimestampNs,
            bool isNv12,
            CameraProgramTimingStamp cameraTiming = default)
        {
            if (!TryReserveCpuFrame(1))
            {
                return false;
            }

            // Stays null if Rent throws, so the catch returns a buffer only when one was actually
            // rented before releasing the reservation and rethrowing.
            byte[] owned = null!;
            try
            {
                owned = ArrayPool<byte>.Shared.Rent(pixels.Length);
                pixels.CopyTo(owned);
            }
            catch
            {
                if (owned != null)
                {
                    ArrayPool<byte>.Shared.Return(owned);
                }

                CancelReservedCpuFrame(1);
                throw;
            }

            // The rented array can be longer than `pixels`, so the real payload length is passed
            // separately. Unlike the GPU item, this frame carries surface index -1 and a default
            // lease.
            VideoFrameItem item = new(
                owned,
                captureTimestampNs,
                isNv12,
                false,
                -1,
                default,
                default,
                cameraTiming);
            if (CommitReservedCpuFrame(item, pixels.Length))
            {
                return true;
            }

            // CommitReservedItem has already released the reservation, so the only thing left to
            // undo here is the pooled buffer.
            ArrayPool<byte>.Shared.Return(owned);
            return false;
        }

        /// <summary>
        /// Split reserve/commit API for callers that fill their own buffer: a true result must be
        /// followed by exactly one CommitReservedCpuFrame or CancelReservedCpuFrame.
        /// </summary>
        internal bool TryReserveCpuFrame(long presentationCount)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(presentationCount);
            if (TryReserveSlot(presentationCount).IsAccepted)
            {
                return true;
            }

            Interlocked.Increment(ref _cpuFramesRejectedBeforeCopy);
            return false;
        }

        /// <summary>
        /// Bytes are counted only once the item is actually in the queue. A failed commit has
        /// already released the reservation and recorded the skip.
        /// </summary>
        internal bool CommitReservedCpuFrame(VideoFrameItem item, int payloadBytes)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(payloadBytes);
            if (!CommitReservedItem(item))
            {
                return false;
            }

            Interlocked.Add(ref _cpuFrameBytesCopied, payloadBytes);
            return true;
        }

        /// <summary>
        /// Releases the slot and records `presentationCount` skipped encodes.
        /// </summary>
        internal void CancelReservedCpuFrame(long presentationCount)
        {
            ReleaseRejectedReservation(presentationCount);
        }

        internal long CpuFramesRejectedBeforeCopy => Interlocked.Read(ref _cpuFramesRejectedBeforeCopy);

        internal long CpuFrameBytesCopied => Interlocked.Read(ref _cpuFrameBytesCopied);

        /// <summary>
        /// The slot is released as soon as the collection hands over an item, before the consumer
        /// processes it. Capacity therefore limits queued frames, not frames being encoded.
        /// </summary>
        public IEnumerable<VideoFrameItem> GetConsumingEnumerable()
        {
            foreach (VideoFrameItem item in _queue.GetConsumingEnumerable())
            {
                ReleaseSlot();
                yield return item;
            }
        }

        /// <summary>
        /// Returns one queued frame without blocking when one is available.
        /// </summary>
        public bool TryTake(out VideoFrameItem item)
        {
            try
            {
                if (!_queue.TryTake(out item))
                {
                    return false;
                }
            }
            catch (ObjectDisposedException)
            {
                item = default;
                return false;
            }

            ReleaseSlot();
            return true;
        }

        /// <summary>
        /// Unblocks a consuming enumerator after producers have stopped adding.
        /// </summary>
        public void CompleteAdding()
        {
            // Interlocked.Or sets the closed flag and returns the prior state, so only the first
            // caller completes the collection. Later TryEnterAdmission and TryCommitReservedItem
            // calls see the flag and refuse.
            int state = Interlocked.Or(ref _admissionState, AdmissionClosed);
            if ((state & AdmissionClosed) != 0)
            {
                return;
            }

            try
            {
                _queue.CompleteAdding();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Second half of the GPU path. Under one lock hold it consumes the reservation and claims
        /// a lease entry that remembers how to hand the surface back. The slot stays reserved until
        /// the item is queued or released.
        /// </summary>
        internal GpuFrameSubmissionResult CommitReservedGpuFrame(
            int reservationSlot,
            long reservationVersion,
            long captureTimestampNs,
            int surfaceIndex,
            Func<bool> returnPublishedSurface,
            CameraProgramTimingStamp cameraTiming = default)
        {
            int leaseSlot = -1;
            long leaseVersion = 0;
            SharedSurfaceFrameLease lease;
            VideoFrameItem item;
            using (_ownershipLock.EnterScope())
            {
                // A stale version or an already consumed reservation returns without releasing
                // anything, because whoever consumed it owns that release.
                if (!TryConsumeReservationUnderLock(reservationSlot, reservationVersion))
                {
                    return GpuFrameSubmissionResult.SurfaceUnavailable();
                }

                for (int index = 0; index < _leaseStates.Length; index++)
                {
                    if (_leaseStates[index] != LeaseFree)
                    {
                        continue;
                    }

                    leaseSlot = index;
                    leaseVersion = NextVersion(ref _leaseVersions[index]);
                    _leaseStates[index] = LeasePublished;
                    _leaseReturns[index] = returnPublishedSurface;
                    break;
                }
            }

            // With no free lease entry the frame cannot be tracked. The surface is still handed
            // back under slot -1, which CompleteSurfaceReturn counts in `_pendingSurfaceReturns`
            // but never uses to free a table entry.
            if (leaseSlot < 0)
            {
                DiagnosticsLogger.Warn(
                    nameof(BoundedVideoFrameQueue),
                    "Shared NV12 lease table exhausted by pending surface returns; the frame is dropped and its surface returned on a detached retry.");
                BeginSurfaceReturn(-1, 0, returnPublishedSurface);
                ReleaseRejectedReservation();
                return GpuFrameSubmissionResult.SurfaceUnavailable();
            }

            lease = new(this, leaseSlot, leaseVersion);
            item = new(Array.Empty<byte>(), captureTimestampNs, false, true, surfaceIndex, lease, default, cameraTiming);
            if (TryCommitReservedItem(item))
            {
                return GpuFrameSubmissionResult.Accepted();
            }

            // The item never entered the queue. Its lease is abandoned so the surface goes back
            // through the return path, and the slot is released with one skipped encode recorded.
            lease.Abandon();
            ReleaseRejectedReservation();
            return GpuFrameSubmissionResult.SurfaceUnavailable();
        }

        /// <summary>
        /// Releases the admission slot only when this call itself consumed the still-active
        /// reservation. A repeated cancel, or a cancel after commit, releases nothing.
        /// </summary>
        internal void CancelGpuReservation(int reservationSlot, long reservationVersion)
        {
            bool active;
            using (_ownershipLock.EnterScope())
            {
                active = TryConsumeReservationUnderLock(reservationSlot, reservationVersion);
            }

            if (active)
            {
                ReleaseReservation();
            }
        }

        /// <summary>
        /// Used when a GPU reservation ends without a frame; each call records one skipped encode.
        /// </summary>
        internal void ReleaseReservation()
        {
            ReleaseSlot();
            _runtimeMetrics?.AddEncodeSkipped(1);
        }

        /// <summary>
        /// Ownership of the surface passes on without calling the return callback. The entry frees
        /// at once and any waiter on GetLeaseCompletion is released.
        /// </summary>
        internal bool TransferLease(int slot, long version)
        {
            TaskCompletionSource? completion;
            using (_ownershipLock.EnterScope())
            {
                if (!IsLeaseInStateUnderLock(slot, version, LeasePublished))
                {
                    return false;
                }

                completion = FreeLeaseUnderLock(slot);
            }

            // The completion is signalled after the lock is left, and its continuations run
            // asynchronously, so waiter code never runs inside `_ownershipLock`.
            completion?.TrySetResult();
            return true;
        }

        /// <summary>
        /// A published lease becomes returning under the lock, so a racing TransferLease or second
        /// AbandonLease with the same version sees the wrong state and returns false. The callback
        /// runs outside the lock.
        /// </summary>
        internal bool AbandonLease(int slot, long version)
        {
            Func<bool> returnPublishedSurface;
            using (_ownershipLock.EnterScope())
            {
                if (!IsLeaseInStateUnderLock(slot, version, LeasePublished))
                {
                    return false;
                }

                _leaseStates[slot] = LeaseReturning;
                returnPublishedSurface = _leaseReturns[slot]!;
            }

            BeginSurfaceReturn(slot, version, returnPublishedSurface);
            return true;
        }

        /// <summary>
        /// A free entry, a reused entry with a newer version, or an out-of-range slot all give an
        /// already completed task. Otherwise the task completes when the lease is transferred or
        /// its return finishes.
        /// </summary>
        internal Task GetLeaseCompletion(int slot, long version)
        {
            using (_ownershipLock.EnterScope())
            {
                if ((uint)slot >= (uint)_leaseStates.Length ||
                    _leaseVersions[slot] != version ||
                    _leaseStates[slot] == LeaseFree)
                {
                    return Task.CompletedTask;
                }

                // The completion source is created on first request only and is cleared by
                // FreeLeaseUnderLock whenever the entry is freed.
                return (_leaseCompletions[slot] ??= new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            }
        }

        /// <summary>
        /// Waits without a limit, logging once if the first 10 seconds pass. The loop re-reads the
        /// counter because another return can reset the event after it was set.
        /// </summary>
        internal void WaitForPendingSurfaceReturns()
        {
            bool warned = false;
            while (Volatile.Read(ref _pendingSurfaceReturns) != 0)
            {
                TimeSpan timeout = warned
                    ? Timeout.InfiniteTimeSpan
                    : TimeSpan.FromSeconds(10);
                if (_surfaceReturnsDrained.Wait(timeout))
                {
                    continue;
                }

                warned = true;
                DiagnosticsLogger.Warn(
                    nameof(BoundedVideoFrameQueue),
                    "Shared NV12 surface returns did not complete within 10 seconds; waiting for exact key-0 ownership before encoder or pool disposal.");
            }
        }

        /// <summary>
        /// Same wait pattern for admission owners: in-flight reserve calls and frames still
        /// reserved by producers that have not committed or cancelled.
        /// </summary>
        internal void WaitForAdmissionDrain()
        {
            bool warned = false;
            while ((Volatile.Read(ref _admissionState) & AdmissionCountMask) != 0)
            {
                TimeSpan timeout = warned
                    ? Timeout.InfiniteTimeSpan
                    : TimeSpan.FromSeconds(10);
                if (_admissionDrained.Wait(timeout))
                {
                    continue;
                }

                warned = true;
                DiagnosticsLogger.Warn(
                    nameof(BoundedVideoFrameQueue),
                    "Video queue admission did not drain within 10 seconds; waiting for exact reservation ownership before queue disposal.");
            }
        }

        /// <summary>
        /// The pending count rises before the first attempt, so Dispose cannot see zero while a
        /// return is underway. If the synchronous attempt fails, a retry task runs on its own, is
        /// not awaited, and finishes the bookkeeping later.
        /// </summary>
        private void BeginSurfaceReturn(int slot, long version, Func<bool> returnPublishedSurface)
        {
            using (_ownershipLock.EnterScope())
            {
                _pendingSurfaceReturns++;
                _surfaceReturnsDrained.Reset();
            }

            if (TryReturnPublishedSurface(returnPublishedSurface, attempt: 1))
            {
                CompleteSurfaceReturn(slot, version);
                return;
            }

            _ = RetrySurfaceReturnAsync(slot, version, returnPublishedSurface);
        }

        /// <summary>
        /// Every 10 ms it calls the callback again, with no limit on attempts, and completes the
        /// return only after a success.
        /// </summary>
        private async Task RetrySurfaceReturnAsync(
            int slot,
            long version,
            Func<bool> returnPublishedSurface)
        {
            int attempt = 1;
            while (true)
            {
                await Task.Delay(ReturnRetryDelay).ConfigureAwait(false);
                attempt++;
                if (TryReturnPublishedSurface(returnPublishedSurface, attempt))
                {
                    break;
                }
            }

            CompleteSurfaceReturn(slot, version);
        }

        /// <summary>
        /// An exception counts as a failed attempt. Logs are thinned to attempt 1 and every 100th
        /// attempt, about once a second at the 10 ms delay, and a throwing attempt on those numbers
        /// logs both an error and a warning.
        /// </summary>
        private static bool TryReturnPublishedSurface(
            Func<bool> returnPublishedSurface,
            int attempt)
        {
            try
            {
                if (returnPublishedSurface())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (attempt == 1 || attempt % 100 == 0)
                {
                    DiagnosticsLogger.Error(
                        nameof(BoundedVideoFrameQueue),
                        $"Shared NV12 ownership return threw on attempt {attempt}: {ex.Message}");
                }
            }

            if (attempt == 1 || attempt % 100 == 0)
            {
                DiagnosticsLogger.Warn(
                    nameof(BoundedVideoFrameQueue),
                    $"Shared NV12 ownership return is still pending after attempt {attempt}.");
            }

            return false;
        }

        /// <summary>
        /// The lease is freed only if it is still returning with the same version. The pending
        /// count drops in every case, including slot -1.
        /// </summary>
        private void CompleteSurfaceReturn(int slot, long version)
        {
            TaskCompletionSource? completion = null;
            using (_ownershipLock.EnterScope())
            {
                if (slot >= 0 &&
                    IsLeaseInStateUnderLock(slot, version, LeaseReturning))
                {
                    completion = FreeLeaseUnderLock(slot);
                }

                if (--_pendingSurfaceReturns == 0)
                {
                    _surfaceReturnsDrained.Set();
                }
            }

            completion?.TrySetResult();
        }

        /// <summary>
        /// A reservation matches only when its slot is in range, still active and has the same
        /// version. Deactivating it here makes consumption happen at most once.
        /// </summary>
        private bool TryConsumeReservationUnderLock(int slot, long version)
        {
            if ((uint)slot >= (uint)_reservationActive.Length ||
                !_reservationActive[slot] ||
                _reservationVersions[slot] != version)
            {
                return false;
            }

            _reservationActive[slot] = false;
            return true;
        }

        private bool IsLeaseInStateUnderLock(int slot, long version, int state)
        {
            return (uint)slot < (uint)_leaseStates.Length &&
                _leaseVersions[slot] == version &&
                _leaseStates[slot] == state;
        }

        /// <summary>
        /// The callback and completion references are cleared so a freed entry keeps nothing alive;
        /// the caller signals the returned completion after leaving the lock.
        /// </summary>
        private TaskCompletionSource? FreeLeaseUnderLock(int slot)
        {
            _leaseStates[slot] = LeaseFree;
            _leaseReturns[slot] = null!;
            TaskCompletionSource? completion = _leaseCompletions[slot];
            _leaseCompletions[slot] = null!;
            return completion;
        }

        /// <summary>
        /// Skips zero, so the default value in an unused entry never matches an issued version. For
        /// example, a counter at -1 steps to 0 and then on to 1.
        /// </summary>
        private static long NextVersion(ref long version)
        {
            long next = ++version;
            return next == 0 ? ++version : next;
        }

        /// <summary>
        /// Producers drop rather than block because GPU/Media input threads must
        /// keep reusing their capacity-bounded resource pools to expose the latest
        /// export-capture frame. Blocking finite item creation stops that pool
        /// recirculation and starves newer frames, while an unbounded wait can
        /// deadlock exit. Bounded staleness replaces that producer stall.
        /// </summary>
        private GpuFrameSubmissionResult TryReserveSlot(long presentationCount = 1)
        {
            if (!TryEnterAdmission())
            {
                _runtimeMetrics?.AddEncodeSkipped(presentationCount);
                return GpuFrameSubmissionResult.SurfaceUnavailable();
            }

            try
            {
                // The semaphore is never waited on, so producers never block. A full queue that is
                // still open gives Backpressure; a closed or disposed queue gives
                // SurfaceUnavailable.
                if (!_admissionSlots.Wait(0))
                {
                    GpuFrameSubmissionResult backpressure = IsAdmissionOpen && Volatile.Read(ref _disposed) == 0
                        ? GpuFrameSubmissionResult.Backpressure()
                        : GpuFrameSubmissionResult.SurfaceUnavailable();
                    ExitAdmission();
                    _runtimeMetrics?.AddEncodeSkipped(presentationCount);
                    return backpressure;
                }
            }
            catch (ObjectDisposedException)
            {
                ExitAdmission();
                _runtimeMetrics?.AddEncodeSkipped(presentationCount);
                return GpuFrameSubmissionResult.SurfaceUnavailable();
            }

            // The queue may close or be disposed between entering admission and getting the
            // semaphore. Both grants are rolled back so no slot is held after CompleteAdding.
            if (!IsAdmissionOpen || Volatile.Read(ref _disposed) != 0)
            {
                try
                {
                    _admissionSlots.Release();
                }
                catch (ObjectDisposedException)
                {
                }

                ExitAdmission();
                _runtimeMetrics?.AddEncodeSkipped(presentationCount);
                return GpuFrameSubmissionResult.SurfaceUnavailable();
            }

            ObserveSlotReserved();
            return GpuFrameSubmissionResult.Accepted();
        }

        /// <summary>
        /// A CAS loop raises the owner count only while the closed flag is clear and the queue is
        /// not disposed. If the CAS loses, it reloads and tries again.
        /// </summary>
        private bool TryEnterAdmission()
        {
            while (true)
            {
                int state = Volatile.Read(ref _admissionState);
                if ((state & AdmissionClosed) != 0 ||
                    Volatile.Read(ref _disposed) != 0)
                {
                    return false;
                }

                if ((state & AdmissionCountMask) == AdmissionCountMask)
                {
                    throw new InvalidOperationException("Video queue has too many concurrent admission owners.");
                }

                if (Interlocked.CompareExchange(
                        ref _admissionState,
                        state + 1,
                        state) == state)
                {
                    _admissionDrained.Reset();
                    return true;
                }
            }
        }

        /// <summary>
        /// The decrement that brings the owner count to zero sets the drained event. The closed
        /// flag in the upper bit is left as it is.
        /// </summary>
        private void ExitAdmission()
        {
            if ((Interlocked.Decrement(ref _admissionState) & AdmissionCountMask) == 0)
            {
                _admissionDrained.Set();
            }
        }

        internal bool IsAdmissionOpen => (Volatile.Read(ref _admissionState) & AdmissionClosed) == 0;

        /// <summary>
        /// Raises the high watermark with a CAS loop. If the count becomes 3 while the watermark is
        /// 2, the CAS stores 3. If another thread has already stored 4, the loop reloads, sees 3 is
        /// not greater, and stops.
        /// </summary>
        private void ObserveSlotReserved()
        {
            int current = Interlocked.Increment(ref _reservedOrQueuedFrameCount);
            int high = Volatile.Read(ref _reservedOrQueuedFrameHighWatermark);
            while (current > high)
            {
                int observed = Interlocked.CompareExchange(ref _reservedOrQueuedFrameHighWatermark, current, high);
                if (observed == high)
                {
                    break;
                }

                high = observed;
            }

            PublishRuntimeDepth();
        }

        /// <summary>
        /// On failure the reservation is released with the item's presentation slot count, so
        /// callers must not release it again.
        /// </summary>
        private bool CommitReservedItem(VideoFrameItem item)
        {
            if (TryCommitReservedItem(item))
            {
                return true;
            }

            long presentationCount = item.Presentation?.SlotCount ?? 1;
            ReleaseRejectedReservation(presentationCount);
            return false;
        }

        private bool TryCommitReservedItem(VideoFrameItem item)
        {
            try
            {
                // Zero timeout: a full collection, a closed flag, or a completed or disposed
                // collection gives false, and the reservation is left for the caller to release.
                if (IsAdmissionOpen && _queue.TryAdd(item, 0))
                {
                    return true;
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            return false;
        }

        private void ReleaseRejectedReservation(long presentationCount = 1)
        {
            ReleaseSlot();
            _runtimeMetrics?.AddEncodeSkipped(presentationCount);
        }

        /// <summary>
        /// Undoes one TryReserveSlot: the depth counter, the semaphore slot and the admission
        /// owner. The semaphore release tolerates disposal.
        /// </summary>
        private void ReleaseSlot()
        {
            Interlocked.Decrement(ref _reservedOrQueuedFrameCount);
            PublishRuntimeDepth();
            try
            {
                _admissionSlots.Release();
            }
            catch (ObjectDisposedException)
            {
            }

            ExitAdmission();
        }

        private void PublishRuntimeDepth()
        {
            _runtimeMetrics?.SetQueueDepth(
                OutputRuntimeQueueKind.VideoFrames,
                ReservedOrQueuedFrameCount,
                ReservedOrQueuedFrameHighWatermark);
        }

        /// <summary>
        /// Only the first call proceeds. The order matters: closing stops new admissions; draining
        /// releases queued slots; the two waits let outstanding reservations and surface returns
        /// finish before the primitives they touch are disposed.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            CompleteAdding();
            DrainQueuedItemsForDispose();
            WaitForAdmissionDrain();
            WaitForPendingSurfaceReturns();
            _queue.Dispose();
            _admissionSlots.Dispose();
            _admissionDrained.Dispose();
            _surfaceReturnsDrained.Dispose();
        }

        /// <summary>
        /// Each dropped frame counts as skipped encodes. GPU items carry an empty array, so only
        /// frames with data give a buffer back to the shared pool.
        /// </summary>
        private void DrainQueuedItemsForDispose()
        {
            while (TryTake(out VideoFrameItem item))
            {
                _runtimeMetrics?.AddEncodeSkipped(item.Presentation?.SlotCount ?? 1);
                item.SharedSurfaceLease.Abandon();
                if (item.Data.Length > 0)
                {
                    ArrayPool<byte>.Shared.Return(item.Data);
                }
            }
        }
    }
}
