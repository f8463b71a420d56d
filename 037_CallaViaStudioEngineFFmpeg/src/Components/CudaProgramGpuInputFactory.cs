/*
 * Creates, for one CUDA encoder frames context, an input that uploads rendered Program frames
 * directly into encoder surfaces. TryCreateInput either returns null to select CPU readback, which
 * HDR refuses, or pairs a new CudaGpuFramePool with a transfer from the CUDA backend. Each frame
 * goes through reserve, then drain, rent, submit and commit. Any path that stops before commit
 * cancels the reservation and returns the lease. The Input runs only on its creating thread, and
 * disposal waits for transfers, then checks the pool before freeing anything.
 */
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

internal sealed unsafe class CudaProgramGpuInputFactory : ProgramGpuInputFactory
{
    /// <summary>
    /// When false, the factory never builds a GPU input.
    /// </summary>
    private readonly bool _required;
    private readonly OutputColorPlan _colorPlan;

    internal CudaProgramGpuInputFactory(
        global::FFmpeg.AutoGen.AVBufferRef* frames,
        int width,
        int height,
        bool required,
        OutputColorPlan? colorPlan = null)
        : base(frames, width, height)
    {
        _required = required;
        // With no plan given, the plan resolved from no HDR settings is used.
        _colorPlan = colorPlan ?? OutputColorPlan.Resolve(null);
    }

    internal override IProgramFrameGpuInput? TryCreateInput(
        ICompositorBackend backend,
        IProgramGpuFrameSink sink)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(sink);
        // For SDR this path logs a warning and returns null; for HDR it throws, because HDR has no
        // readback path here.
        if (!_required)
        {
            if (_colorPlan.IsHdr)
                throw new NotSupportedException(
                    "HDR10 requires the prepared CUDA transport and cannot read back SDR pixels.");

            DiagnosticsLogger.Warn(nameof(CudaProgramGpuInputFactory),
                "The CUDA encoder started without paired Program preparation; using explicit CPU readback/upload.");
            return null;
        }

        // The required path accepts only a backend that implements ICudaProgramFrameBackend and
        // reports support for CUDA Program frames.
        if (backend is not ICudaProgramFrameBackend cudaBackend || !cudaBackend.SupportsCudaProgramFrames)
            throw new InvalidOperationException("The prepared CUDA encoder requires its paired Program backend.");

        // A null result returns null for SDR and throws ObjectDisposedException for HDR.
        global::FFmpeg.AutoGen.AVBufferRef* owned = RetainFrames();
        if (owned is null)
        {
            if (_colorPlan.IsHdr) throw new ObjectDisposedException(nameof(CudaProgramGpuInputFactory));
            return null;
        }

        CudaGpuFramePool? pool = null;
        ICudaProgramFrameTransfer? transfer = null;
        try
        {
            // The pool takes its own reference on owned, and the finally drops this temporary
            // reference on every path, including success.
            pool = new CudaGpuFramePool(owned, Width, Height, _colorPlan.Hdr10Output);
            transfer = cudaBackend.CreateCudaTransfer(Width, Height, _colorPlan);
            return new Input(this, pool, transfer, sink);
        }
        catch (Exception failure)
        {
            // Rolls back the transfer and then the pool. If cleanup throws, both objects are
            // quarantined and both exceptions are aggregated.
            try
            {
                (transfer as IDisposable)?.Dispose();
                pool?.Dispose();
            }
            catch (Exception cleanupFailure)
            {
                CompositorResourceQuarantine.Retain(new object?[] { transfer, pool }, cleanupFailure);
                throw new AggregateException(
                    "CUDA input creation and rollback failed.",
                    failure,
                    cleanupFailure);
            }
            throw;
        }
        finally
        {
            // Passes a local copy because av_buffer_unref clears the pointer it is given.
            global::FFmpeg.AutoGen.AVBufferRef* temporary = owned;
            global::FFmpeg.AutoGen.ffmpeg.av_buffer_unref(&temporary);
        }
    }

    private sealed class Input : IAsyncProgramFrameGpuInput
    {
        private readonly CudaProgramGpuInputFactory _epoch;
        private readonly CudaGpuFramePool _pool;
        private readonly ICudaProgramFrameTransfer _transfer;
        private readonly IProgramGpuFrameSink _sink;
        private bool _disposed;
        private readonly int _ownerThread = Environment.CurrentManagedThreadId;

        internal Input(
            CudaProgramGpuInputFactory epoch,
            CudaGpuFramePool pool,
            ICudaProgramFrameTransfer transfer,
            IProgramGpuFrameSink sink)
        {
            _epoch = epoch;
            _pool = pool;
            _transfer = transfer;
            _sink = sink;
        }

        public ProgramFrameReservation TryReserveProgramFrame(
            long captureTimestampNs,
            ProgramFrameSpan programSpan)
        {
            CheckAccess();
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Once the factory is no longer alive, this returns a default reservation instead of
            // throwing.
            if (!_epoch.IsAlive()) return default;
            ProgramFrameAdmission.ValidateClosedSpan(captureTimestampNs, programSpan);
            return _sink.TryReserveProgramGpuFrame(_epoch, captureTimestampNs, programSpan);
        }

        public unsafe bool TryEncodeProgramFrame(
            SkiaSharp.SKImage source,
            ProgramFrameReservation reservation)
        {
            // An invalid reservation returns false without reaching the finally's cancel.
            if (!reservation.IsValid) return false;
            OwnedAvFrame? owned = null;
            bool committed = false;
            try
            {
                CheckAccess();
                ObjectDisposedException.ThrowIf(_disposed, this);
                // Drains the transfer before every rent attempt; its result is not checked.
                _transfer.TryDrain();
                // When all surfaces are leased, this returns false and the finally cancels the
                // reservation.
                if (!_pool.TryRent(out OwnedAvFrame leased)) return false;
                owned = leased;
                if (!_transfer.TrySubmit(source, (nint)leased.Frame, out GpuFrameCompletion completion))
                    return false;
                leased.SetCompletion(completion);
                // Set before the commit call, so the reservation is not cancelled after the sink
                // has been handed it, whatever commit returns. Commit takes owned by ref; if the
                // sink leaves it set, the finally disposes the lease.
                committed = true;
                return _sink.CommitReservedProgramGpuFrame(reservation, ref owned);
            }
            finally
            {
                if (!committed) reservation.Cancel();
                if (owned.HasValue) owned.GetValueOrDefault().Dispose();
            }
        }

        public void SetCompletionWake(Action wake)
        {
            CheckAccess();
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentNullException.ThrowIfNull(wake);
            _transfer.SetCompletionWake(wake);
        }

        /// <summary>
        /// A disposed input reports itself as drained.
        /// </summary>
        public bool TryDrain()
        {
            CheckAccess();
            return _disposed || _transfer.TryDrain();
        }

        /// <summary>
        /// Waits for transfers, then ValidateDisposal throws before anything is freed if references
        /// remain. _disposed is set last, so a failed attempt can be repeated.
        /// </summary>
        public void Dispose()
        {
            CheckAccess();
            if (_disposed) return;
            _transfer.WaitForDrain();
            _pool.ValidateDisposal();
            _transfer.Dispose();
            _pool.Dispose();
            _disposed = true;
        }

        private void CheckAccess()
        {
            if (Environment.CurrentManagedThreadId != _ownerThread)
                throw new InvalidOperationException("GPU input requires its render owner thread.");
        }
    }
}
