/*
 * A lease over one reusable native AVFrame header, stamped with a generation number. LeaseSource
 * allocates the header once. Each successful rent references a source frame into it, increments
 * the generation and returns an OwnedAvFrame that carries the source and that generation. Every
 * access checks that a lease is active and that the generation matches, so a copy of the struct
 * kept after Release throws, and its Dispose does nothing. The expected order is rent, one
 * SetCompletion, then WaitUntilReady or Frame, then Dispose. All LeaseSource state is guarded by
 * _gate.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>
/// A nonblocking reference to an FFmpeg frame accepted for asynchronous encoding.
/// Dispose releases that native reference once; a completion event is never used as
/// a resource lifetime.
/// </summary>
internal readonly struct OwnedAvFrame : IDisposable
{
    /// <summary>
    /// Null only for a default struct, which makes every member throw ObjectDisposedException
    /// except Dispose, which does nothing.
    /// </summary>
    private readonly LeaseSource? _source;
    /// <summary>
    /// The rent this struct belongs to. After a later rent, the source holds a higher value, so
    /// this copy is stale.
    /// </summary>
    private readonly long _generation;

    private OwnedAvFrame(LeaseSource source, long generation)
    {
        _source = source;
        _generation = generation;
    }

    /// <summary>
    /// GetFrame throws until the assigned completion reports ready, so call WaitUntilReady first.
    /// </summary>
    internal unsafe AVFrame* Frame => _source is null
        ? throw new ObjectDisposedException(nameof(OwnedAvFrame))
        : _source.GetFrame(_generation);

    /// <summary>
    /// Dispose may be repeated, and a stale copy cannot release a newer lease because the
    /// generation no longer matches.
    /// </summary>
    public void Dispose() => _source?.Release(_generation);

    internal void SetCompletion(GpuFrameCompletion completion)
    {
        if (_source is null) throw new ObjectDisposedException(nameof(OwnedAvFrame));
        _source.SetCompletion(_generation, completion);
    }

    internal void WaitUntilReady()
    {
        if (_source is null) throw new ObjectDisposedException(nameof(OwnedAvFrame));
        _source.GetCompletion(_generation).Wait();
    }

    /// <summary>
    /// Reuses one native submission header. A rent fails while a prior lease is
    /// still active or, for an exclusive rent, while the source surface carries
    /// references beyond its pool baseline.
    /// </summary>
    internal sealed class LeaseSource : IDisposable
    {
        /// <summary>
        /// Allocated once and reused for every rent. It is null only after FreeHeader.
        /// </summary>
        private unsafe AVFrame* _frame;
        /// <summary>
        /// Starts at 0, so the first rent returns generation 1. The value is checked so it never
        /// wraps.
        /// </summary>
        private long _generation;
        /// <summary>
        /// Only one lease can be active at a time.
        /// </summary>
        private bool _active;
        private bool _retired;
        /// <summary>
        /// Reset to default on each rent and assignable once per rent.
        /// </summary>
        private GpuFrameCompletion _completion;
        private bool _completionAssigned;
        private readonly object _gate = new();

        internal unsafe LeaseSource()
        {
            _frame = ffmpeg.av_frame_alloc();
            if (_frame is null) throw new OutOfMemoryException("Could not allocate the native submission header.");
        }

        internal unsafe bool TryRent(AVFrame* source, out OwnedAvFrame frame) =>
            TryRentCore(source, 0, out frame);

        internal unsafe bool TryRentExclusive(AVFrame* source, int referenceBaseline,
            out OwnedAvFrame frame)
        {
            // A baseline of 0 is reserved for the non-exclusive TryRent, so an exclusive rent
            // needs at least 1.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(referenceBaseline);
            return TryRentCore(source, referenceBaseline, out frame);
        }

        internal bool IsIdle
        {
            get
            {
                lock (_gate) return !_active;
            }
        }

        private unsafe bool TryRentCore(AVFrame* source, int referenceBaseline,
            out OwnedAvFrame frame)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            lock (_gate)
            {
                // A failed rent yields a default struct, which throws if it is used.
                frame = default;
                ObjectDisposedException.ThrowIf(_retired, this);
                // A busy source returns false rather than throwing, so the caller can retry or
                // pick another source.
                if (_active) return false;
                if (referenceBaseline > 0 &&
                    !AvFrameSurfaceReferences.HasOnlyPoolReferences(source, referenceBaseline))
                    return false;
                // The next generation is computed before referencing, so an
                // overflow leaves the header untouched.
                long nextGeneration = checked(_generation + 1);
                var result = ffmpeg.av_frame_ref(_frame, source);
                // When referencing fails, nothing has been committed, so the generation and the
                // inactive state are unchanged.
                if (result < 0)
                {
                    throw new InvalidOperationException(
                        $"av_frame_ref(native submission) failed: {result}.");
                }

                // State is committed only after the reference succeeds. For example, generation 4
                // becomes 5, and any struct still holding 4 is stale from now on.
                _generation = nextGeneration;
                _completion = default;
                _completionAssigned = false;
                _active = true;
                frame = new OwnedAvFrame(this, nextGeneration);
                return true;
            }
        }

        internal unsafe AVFrame* GetFrame(long generation)
        {
            lock (_gate)
            {
                // A released or stale lease is reported as disposed.
                ObjectDisposedException.ThrowIf(!_active || generation != _generation, this);
                // Encoders can read only frames whose producer completion is
                // already signaled.
                if (!_completion.IsReady)
                    throw new InvalidOperationException(
                        "The native submission is still being written by its GPU transfer owner.");
                return _frame;
            }
        }

        internal void SetCompletion(long generation, GpuFrameCompletion completion)
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(!_active || generation != _generation, this);
                // A second assignment within the same rent throws. Only the next rent clears the
                // flag.
                if (_completionAssigned)
                    throw new InvalidOperationException(
                        "Native submission readiness is immutable after assignment.");
                _completion = completion;
                _completionAssigned = true;
            }
        }

        internal GpuFrameCompletion GetCompletion(long generation)
        {
            lock (_gate)
            {
                // Returns a default completion if SetCompletion was never called for this rent.
                ObjectDisposedException.ThrowIf(!_active || generation != _generation, this);
                return _completion;
            }
        }

        internal unsafe void Release(long generation)
        {
            lock (_gate)
            {
                // A stale or repeated Release is ignored silently, which keeps Dispose idempotent.
                if (!_active || generation != _generation) return;

                // Release does not wait for the frame's completion.
                ffmpeg.av_frame_unref(_frame);
                _completion = default;
                _active = false;
                // If the source was disposed during this lease, the header is freed here instead
                // of in Dispose.
                if (_retired) FreeHeader();
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Dispose may be repeated.
                if (_retired) return;
                _retired = true;
                // A retired active lease is still referenced by its caller;
                // the eventual Release observes the retirement flag.
                if (!_active) FreeHeader();
            }
        }

        private unsafe void FreeHeader()
        {
            // av_frame_free takes the address of a pointer, so a local copy is freed while the
            // field is cleared first.
            var frame = _frame;
            _frame = null;
            ffmpeg.av_frame_free(&frame);
        }
    }
}
