/*
 * Lets a producer hand out a waitable ticket for one GPU frame transfer and later publish its
 * success or failure. Source holds a generation counter, the highest generation that succeeded and
 * a sticky failure, all guarded by one lock. Begin issues the next generation only after the
 * previous one succeeded, so at most one transfer is outstanding. The struct pairs a source with
 * its generation, and its default value, with no source, behaves as already complete. Waiters
 * block on the lock's monitor until Complete or FailPending wakes them.
 */
using System.Runtime.ExceptionServices;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Completion handle for ordering one GPU-owned frame before CPU readback.
/// Synchronous encoders use a completed handle; zero-copy encoders publish
/// either a successful generation high-water mark or a terminal failure.
/// </summary>
internal readonly struct GpuFrameCompletion
{
    private readonly Source? _source;
    private readonly long _generation;

    private GpuFrameCompletion(Source? source, long generation)
    {
        _source = source;
        _generation = generation;
    }

    /// <summary>
    /// A handle without a source is always ready; otherwise reading readiness can throw the
    /// source's recorded failure.
    /// </summary>
    internal bool IsReady => _source is null || _source.IsReady(_generation);

    internal void Wait()
    {
        _source?.Wait(_generation);
    }

    /// <summary>
    /// Only handles issued by Begin can publish; on the default handle this and Fail throw.
    /// </summary>
    internal void Succeed()
    {
        if (_source is null)
        {
            throw new InvalidOperationException("A synchronous completion has no publisher.");
        }

        _source.Complete(_generation, null);
    }

    internal void Fail(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        if (_source is null)
        {
            throw new InvalidOperationException("A synchronous completion has no publisher.");
        }

        _source.Complete(_generation, failure);
    }

    internal sealed class Source
    {
        private readonly object _gate = new();
        private long _generation;
        private long _successHighWater;
        private Exception? _failure;

        internal Source()
        {
        }

        internal GpuFrameCompletion Begin()
        {
            lock (_gate)
            {
                if (_failure is not null)
                {
                    // ExceptionDispatchInfo rethrows the stored failure with its original stack
                    // trace, so a failed source refuses every further transfer.
                    ExceptionDispatchInfo.Throw(_failure);
                }

                // A generation that has neither succeeded nor failed blocks the next Begin.
                if (_generation != _successHighWater)
                {
                    throw new InvalidOperationException("The previous GPU transfer has not published completion.");
                }

                _generation = checked(_generation + 1);
                return new GpuFrameCompletion(this, _generation);
            }
        }

        internal bool IsReady(long generation)
        {
            lock (_gate)
            {
                return IsReadyCore(generation);
            }
        }

        internal void Wait(long generation)
        {
            lock (_gate)
            {
                while (!IsReadyCore(generation))
                {
                    // Monitor.Wait releases the lock while blocked and reacquires it before the
                    // condition is rechecked.
                    Monitor.Wait(_gate);
                }
            }
        }

        internal void Complete(long generation, Exception? failure)
        {
            lock (_gate)
            {
                // Repeated or stale completions, and any completion after a failure, return
                // quietly, so calling Succeed twice or racing FailPending throws nothing.
                if (generation <= _successHighWater || _failure is not null)
                {
                    return;
                }

                if (generation != _generation)
                {
                    throw new InvalidOperationException("GPU completion does not belong to the active generation.");
                }

                if (failure is null)
                {
                    _successHighWater = generation;
                }
                else
                {
                    _failure = failure;
                }

                Monitor.PulseAll(_gate);
            }
        }

        internal void FailPending(Exception failure)
        {
            ArgumentNullException.ThrowIfNull(failure);
            lock (_gate)
            {
                // The first recorded failure is kept and later ones are dropped. Unlike Complete,
                // no generation is needed, so a pending transfer can be failed without its handle.
                _failure ??= failure;
                Monitor.PulseAll(_gate);
            }
        }

        private bool IsReadyCore(long generation)
        {
            // A generation that already succeeded stays ready even if a failure is recorded later.
            if (generation <= _successHighWater)
            {
                return true;
            }

            if (_failure is not null)
            {
                ExceptionDispatchInfo.Throw(_failure);
            }

            // Reached only for a generation above the high-water mark that is not the current one.
            if (generation != _generation)
            {
                throw new InvalidOperationException("GPU completion does not belong to this source.");
            }

            return false;
        }
    }
}
