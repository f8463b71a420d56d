/*
 * Allocates a fixed set of shared NV12 output surfaces on a compositor device under one
 * output-transform lease, then publishes frames into them. TryCreate acquires the lease and then
 * allocates every surface; if any step throws, it undoes the partial work in reverse order. Both
 * Publish overloads take a starting slot from a shared atomic counter and try each slot once. They
 * commit the reservation on the first accepted submission and cancel it in every other outcome.
 * Dispose runs once, guarded by an atomic flag, and frees the surfaces in reverse order and then
 * the lease.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Threading;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components
{
    /// <summary>
    /// Complete fixed-size NV12 producer pool.  Publication tries the entries in
    /// round-robin order and never enlarges the pool.
    /// </summary>
    internal sealed class D3D11SharedVideoOutputPool : IDisposable
    {
        internal const int SurfaceCount = 10;

        private readonly D3D11CompositorDevice _device;
        private readonly D3D11CompositorDevice.OutputTransformLease _transformLease;
        private readonly int[] _outputIds;
        /// <summary>
        /// Indexed by slot, parallel to _outputIds, so slot i's return delegate always targets
        /// output id i.
        /// </summary>
        private readonly Func<bool>[] _returnPublishedSurface;
        private readonly Func<bool>[] _isPublishedSurfaceEpochInvalid;
        private int _disposed;
        /// <summary>
        /// Starts at -1 so the first Interlocked.Increment yields 0 and the first publish attempt
        /// begins at slot 0.
        /// </summary>
        private int _nextSurface = -1;

        private D3D11SharedVideoOutputPool(
            D3D11CompositorDevice device,
            int[] outputIds,
            D3D11CompositorDevice.OutputTransformLease transformLease)
        {
            _device = device;
            _transformLease = transformLease;
            _outputIds = outputIds;
            _returnPublishedSurface = new Func<bool>[outputIds.Length];
            _isPublishedSurfaceEpochInvalid = new Func<bool>[outputIds.Length];
            // Cache stable per-entry completion delegates; a fixed pool does not
            // allocate granted/failed callback closures for each frame.
            for (var i = 0; i < outputIds.Length; i++)
            {
                var outputId = outputIds[i];
                _returnPublishedSurface[i] = () => _device.TryReturnSharedNv12ToCompositor(outputId);
                _isPublishedSurfaceEpochInvalid[i] = () => _device.IsSharedNv12OwnershipEpochInvalid(outputId);
            }
        }

        internal int Count => _outputIds.Length;
        internal OutputVideoTransform VideoTransform => _transformLease.VideoTransform;
        internal int TransformId => _transformLease.TransformId;

        /// <summary>
        /// Returns true or throws; false is never returned, because any failure is rethrown after
        /// rollback.
        /// </summary>
        internal static bool TryCreate(
            D3D11CompositorDevice device,
            OutputVideoTransform outputTransform,
            [NotNullWhen(true)] out D3D11SharedVideoOutputPool? pool)
        {
            ArgumentNullException.ThrowIfNull(device);
            pool = null;
            var ids = new int[SurfaceCount];
            var allocated = 0;
            D3D11CompositorDevice.OutputTransformLease? transformLease = null;
            try
            {
                transformLease = device.AcquireOutputTransform(outputTransform);
                for (; allocated < ids.Length; allocated++)
                {
                    var id = device.AllocateRequiredSharedVideoOutput(
                        outputTransform.Width,
                        outputTransform.Height,
                        outputTransform.Surface);
                    // A zero id counts as a failed allocation; throwing here sends it through the
                    // same rollback path as a native exception.
                    if (id == 0)
                        throw new GpuOutputNativeFailureException(
                            "D3D11 shared NV12 pool allocation",
                            $"Required surface {allocated} returned no owner.");
                    ids[allocated] = id;
                }

                pool = new D3D11SharedVideoOutputPool(device, ids, transformLease);
                return true;
            }
            catch (Exception startupFailure)
            {
                // Only the first `allocated` ids hold real surfaces, and they are freed newest
                // first; a cleanup error is logged so it cannot replace the startup failure.
                for (var i = allocated - 1; i >= 0; i--)
                {
                    try { device.CleanupSharedNv12(ids[i]); }
                    catch (Exception cleanupFailure)
                    {
                        DiagnosticsLogger.Error(
                            nameof(D3D11SharedVideoOutputPool),
                            $"Secondary cleanup failure for shared NV12 output {ids[i]} after {startupFailure.GetType().Name}: {cleanupFailure}");
                    }
                }
                try
                {
                    transformLease?.Dispose();
                }
                catch (Exception transformFailure)
                {
                    DiagnosticsLogger.Error(
                        nameof(D3D11SharedVideoOutputPool),
                        $"Secondary output-transform cleanup failure after {startupFailure.GetType().Name}: {transformFailure}");
                }
                // Rethrows the startup failure with its original stack trace once cleanup has
                // finished; the following throw only lets the method end without a return value.
                ExceptionDispatchInfo.Capture(startupFailure).Throw();
                throw;
            }
        }

        internal IntPtr[] GetSharedHandles()
        {
            // Throws once disposed, whereas Publish reports SurfaceUnavailable instead.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            var handles = new IntPtr[_outputIds.Length];
            for (var i = 0; i < _outputIds.Length; i++)
                handles[i] = _device.GetSharedNv12Handle(_outputIds[i]);
            return handles;
        }

        internal GpuFrameSubmissionResult Publish(GpuFrameReservation reservation)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                reservation.CancelBeforePublication();
                return GpuFrameSubmissionResult.SurfaceUnavailable();
            }
            try
            {
                // The uint casts keep the result non-negative after the counter wraps; for
                // example, int.MinValue becomes 2147483648, and 2147483648 % 10 = 8. Concurrent
                // callers each get a different starting slot.
                var first = (int)((uint)Interlocked.Increment(ref _nextSurface) % (uint)_outputIds.Length);
                for (var offset = 0; offset < _outputIds.Length; offset++)
                {
                    // Visits every slot exactly once; with first = 7 and 10 surfaces, the order is
                    // 7, 8, 9, 0, 1 … 6.
                    var slot = (first + offset) % _outputIds.Length;
                    var result = _device.SubmitNv12ToSharedTexture(_outputIds[slot], _transformLease.TransformId);
                    if (result.IsAccepted)
                        return reservation.CommitPublishedSurface(slot, _returnPublishedSurface[slot]);
                    // Backpressure on one slot moves on to the next slot; any other rejected
                    // status ends the attempt and is passed back to the caller.
                    if (result.Status != GpuFrameSubmissionStatus.Backpressure)
                    {
                        reservation.CancelBeforePublication();
                        return result;
                    }
                }
            }
            catch
            {
                // The reservation is cancelled before the exception propagates, so no exit path
                // leaves it uncommitted and uncancelled.
                reservation.CancelBeforePublication();
                throw;
            }
            // Reached only when every slot reported backpressure.
            reservation.CancelBeforePublication();
            return GpuFrameSubmissionResult.Backpressure();
        }

        /// <summary>
        /// Same probing as the other overload, but it also hands the reservation the slot's
        /// epoch-invalid check alongside the return delegate.
        /// </summary>
        internal GpuFrameSubmissionResult Publish(SharedD3D11FrameReservation reservation)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                reservation.CancelBeforePublication();
                return GpuFrameSubmissionResult.SurfaceUnavailable();
            }
            try
            {
                var first = (int)((uint)Interlocked.Increment(ref _nextSurface) % (uint)_outputIds.Length);
                for (var offset = 0; offset < _outputIds.Length; offset++)
                {
                    var slot = (first + offset) % _outputIds.Length;
                    var result = _device.SubmitNv12ToSharedTexture(_outputIds[slot], _transformLease.TransformId);
                    if (result.IsAccepted)
                        return reservation.CommitPublishedSurface(
                            slot,
                            _returnPublishedSurface[slot],
                            _isPublishedSurfaceEpochInvalid[slot]);
                    if (result.Status != GpuFrameSubmissionStatus.Backpressure)
                    {
                        reservation.CancelBeforePublication();
                        return result;
                    }
                }
            }
            catch
            {
                reservation.CancelBeforePublication();
                throw;
            }
            reservation.CancelBeforePublication();
            return GpuFrameSubmissionResult.Backpressure();
        }

        public void Dispose()
        {
            // The exchange lets only the first caller run cleanup, even when Dispose is called
            // concurrently; later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            ExceptionDispatchInfo? cleanupFailure = null;
            // Frees surfaces in reverse allocation order, matching TryCreate's rollback, and keeps
            // going after a failure so every surface gets a cleanup attempt.
            for (var i = _outputIds.Length - 1; i >= 0; i--)
            {
                try { _device.CleanupSharedNv12(_outputIds[i]); }
                catch (Exception exception)
                {
                    cleanupFailure ??= ExceptionDispatchInfo.Capture(exception);
                    DiagnosticsLogger.Error(nameof(D3D11SharedVideoOutputPool), $"Shared NV12 output {_outputIds[i]} cleanup failed: {exception}");
                }
            }
            // Release the pool's own transform reference.
            try { _transformLease.Dispose(); }
            catch (Exception exception)
            {
                cleanupFailure ??= ExceptionDispatchInfo.Capture(exception);
                DiagnosticsLogger.Error(nameof(D3D11SharedVideoOutputPool), $"Output-transform cleanup failed: {exception}");
            }
            // Only the first captured failure is rethrown, after every surface and the lease have
            // been attempted; later failures appear only in the log.
            cleanupFailure?.Throw();
        }
    }
}
