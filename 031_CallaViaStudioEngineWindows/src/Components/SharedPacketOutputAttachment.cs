/*
 * Controls when shared encoded video packets reach one consumer's handler, and signals when that
 * consumer has drained. Each packet is offered through TryAcquire. A successful acquire holds an
 * in-flight slot until a matching Release. DrainCompletion finishes once acceptance has stopped
 * and the slot count reaches zero. Packets are refused until Commit moves publication from pending
 * to committed, and until a key frame arrives. Failures, graceful detach by source generation and
 * disposal go through the owning set or StopAccepting.
 */
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Components;

internal sealed class SharedPacketOutputAttachment : IAsyncDisposable
{
    private readonly SharedPacketOutputAttachmentSet _owner;
    private readonly Action<SharedEncodedVideoPacket> _packetHandler;
    private readonly Action<Exception> _failureObserver;
    private readonly TaskCompletionSource _drained = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? _detachTask;
    private int _accepting = 1;
    private int _inFlight;
    private int _faulted;
    private int _failureNotified;
    /// <summary>
    /// Publication moves from 0 (pending) to either 1 (committed, by Commit) or 2 (closed, by
    /// StopAccepting or a failure); TryAcquire only admits packets in state 1.
    /// </summary>
    private int _publicationState;
    private int _receivedKeyFrame;
    private int _gracefulDetachRequested;
    /// <summary>
    /// -1 means no terminal generation has been requested; BeginGracefulDetach rejects negative
    /// values, so -1 never collides with a real generation.
    /// </summary>
    private long _gracefulDetachGeneration = -1;
    private long _lastDeliveredGeneration = -1;
    private long _lastCompletedGeneration = -1;
    private Exception? _terminalFailure;

    internal SharedPacketOutputAttachment(
        SharedPacketOutputAttachmentSet owner,
        string ownerIdentity,
        Action<SharedEncodedVideoPacket> packetHandler,
        Action<Exception> failureObserver)
    {
        _owner = owner;
        OwnerIdentity = ownerIdentity;
        _packetHandler = packetHandler;
        _failureObserver = failureObserver;
    }

    internal string OwnerIdentity { get; }
    internal Task DrainCompletion => _drained.Task;

    internal SharedPacketOutputAttachmentState State
    {
        get
        {
            // A completed drain outranks every other state, and the fault flag only decides
            // whether it reads as Drained or Faulted.
            if (_drained.Task.IsCompleted)
            {
                return Volatile.Read(in _faulted) == 0
                    ? SharedPacketOutputAttachmentState.Drained
                    : SharedPacketOutputAttachmentState.Faulted;
            }

            if (Volatile.Read(in _faulted) != 0)
            {
                return SharedPacketOutputAttachmentState.Faulted;
            }

            if (Volatile.Read(in _accepting) == 0)
            {
                return SharedPacketOutputAttachmentState.StopRequested;
            }

            return Volatile.Read(in _receivedKeyFrame) == 0
                ? SharedPacketOutputAttachmentState.WaitingForKeyFrame
                : SharedPacketOutputAttachmentState.Running;
        }
    }

    internal bool TryAcquire(SharedEncodedVideoPacket packet)
    {
        if (Volatile.Read(in _accepting) == 0 || Volatile.Read(in _publicationState) != 1)
        {
            return false;
        }

        if (Volatile.Read(in _receivedKeyFrame) == 0)
        {
            if (!packet.IsKeyFrame)
            {
                return false;
            }

            // Once set, the flag is never cleared, so every later packet passes whether or not it
            // is a key frame; concurrent key-frame acquirers set it only once.
            Interlocked.CompareExchange(ref _receivedKeyFrame, 1, 0);
        }

        // The slot is taken before the recheck. StopAccepting clears the flag and then reads the
        // count, so either it sees this slot or this recheck sees the flag cleared and gives the
        // slot back. A drain therefore cannot complete while a packet is being handed out.
        Interlocked.Increment(ref _inFlight);
        if (Volatile.Read(in _accepting) != 0 && Volatile.Read(in _publicationState) == 1)
        {
            return true;
        }

        Release();
        return false;
    }

    internal void Invoke(SharedEncodedVideoPacket packet)
    {
        _packetHandler(packet);
    }

    internal void ObserveDelivered(SharedEncodedVideoPacket packet)
    {
        ObserveMaximum(ref _lastDeliveredGeneration, packet.PresentationIdentity);
    }

    internal bool ObserveGenerationCompleted(long sourceGeneration)
    {
        ObserveMaximum(ref _lastCompletedGeneration, sourceGeneration);
        return Volatile.Read(in _gracefulDetachRequested) != 0 &&
            Volatile.Read(in _lastCompletedGeneration) >=
                Volatile.Read(in _gracefulDetachGeneration);
    }

    internal void Release()
    {
        int remaining = Interlocked.Decrement(ref _inFlight);
        // An unmatched Release is undone before throwing, so the count never stays negative.
        if (remaining < 0)
        {
            Interlocked.Increment(ref _inFlight);
            throw new InvalidOperationException(
                $"Packet attachment '{OwnerIdentity}' released without acquisition.");
        }

        // Zero in-flight only ends the drain after acceptance has stopped; while still accepting,
        // an idle count of zero is normal.
        if (remaining == 0 && Volatile.Read(in _accepting) == 0)
        {
            _drained.TrySetResult();
        }
    }

    internal bool TryBeginFailureNotification(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        if (Volatile.Read(in _accepting) == 0)
        {
            return false;
        }

        // This slot stays held until NotifyFailureCore's finally releases it, so DrainCompletion
        // waits for the failure observer to finish.
        Interlocked.Increment(ref _inFlight);
        if (Volatile.Read(in _accepting) == 0)
        {
            Release();
            return false;
        }

        // Only the first failure wins the notification; later failures still mark the attachment
        // faulted and stop it.
        if (Interlocked.CompareExchange(ref _failureNotified, 1, 0) != 0)
        {
            Release();
            Volatile.Write(ref _faulted, 1);
            StopAccepting();
            return false;
        }

        // The failure is stored before publication closes, so a Commit that then finds state 2
        // rethrows this failure instead of a disposal error.
        Volatile.Write(ref _terminalFailure, failure);
        Interlocked.CompareExchange(ref _publicationState, 2, 0);
        Volatile.Write(ref _faulted, 1);
        StopAccepting();
        return true;
    }

    /// <summary>
    /// Callers must first get true from TryBeginFailureNotification, because NotifyFailureCore
    /// releases the slot that call acquired.
    /// </summary>
    internal void QueueFailureNotification(Exception failure)
    {
        var notification = new FailureNotification(this, failure);
        if (ThreadPool.UnsafeQueueUserWorkItem(static state =>
        {
            state.Attachment.NotifyFailureCore(state.Failure);
        }, notification, preferLocal: false))
        {
            return;
        }

        DiagnosticsLogger.Error(
            nameof(SharedPacketOutputAttachment),
            $"ThreadPool rejected failure notification for '{OwnerIdentity}'.");
        // If the thread pool refuses the work item, the observer runs inline so the held slot is
        // still released.
        NotifyFailureCore(failure);
    }

    private void NotifyFailureCore(Exception failure)
    {
        try
        {
            _failureObserver(failure);
        }
        catch (Exception callbackFailure)
        {
            // Observer exceptions are logged and swallowed so that the release in finally always
            // runs.
            DiagnosticsLogger.Error(
                nameof(SharedPacketOutputAttachment),
                $"Failure observer for '{OwnerIdentity}' threw after {failure.GetType().Name}: " +
                $"{callbackFailure}");
        }
        finally
        {
            Release();
        }
    }

    internal void StopAccepting()
    {
        Interlocked.Exchange(ref _accepting, 0);
        Interlocked.CompareExchange(ref _publicationState, 2, 0);
        // If packets are still in flight, the last Release completes the drain instead.
        if (Volatile.Read(in _inFlight) == 0)
        {
            _drained.TrySetResult();
        }
    }

    internal void Commit()
    {
        // Only a pending attachment can commit. A closed one rethrows its stored failure with the
        // original stack, or else reports disposal.
        int previous = Interlocked.CompareExchange(ref _publicationState, 1, 0);
        if (previous == 0)
        {
            return;
        }

        Exception? failure = Volatile.Read(in _terminalFailure);
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }

        throw new ObjectDisposedException(
            nameof(SharedPacketOutputAttachment),
            $"Packet attachment '{OwnerIdentity}' closed before commit.");
    }

    internal bool BeginGracefulDetach(long sourceGeneration)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sourceGeneration);
        // The first generation is kept; repeating it is allowed, so 4 then 4 passes, while 4 then
        // 5 throws.
        long previous = Interlocked.CompareExchange(
            ref _gracefulDetachGeneration,
            sourceGeneration,
            -1);
        if (previous >= 0 && previous != sourceGeneration)
        {
            throw new InvalidOperationException(
                $"Packet attachment '{OwnerIdentity}' received conflicting terminal generations " +
                $"{previous} and {sourceGeneration}.");
        }

        // The flag is written after the generation, so ObserveGenerationCompleted seeing the flag
        // also sees the stored generation.
        Volatile.Write(ref _gracefulDetachRequested, 1);
        // True means the generation has already completed; for example, last completed 6 with a
        // request for 5 returns true.
        return Volatile.Read(in _lastCompletedGeneration) >= sourceGeneration;
    }

    internal Task DetachAsync()
    {
        Task? existing = Volatile.Read(in _detachTask);
        if (existing is not null)
        {
            return existing;
        }

        Task detach = _owner.Detach(this);
        // Whichever detach task is stored first is returned to every caller.
        return Interlocked.CompareExchange(ref _detachTask, detach, null) ?? detach;
    }

    internal Task DetachAfterGenerationAsync(long sourceGeneration)
    {
        Task? existing = Volatile.Read(in _detachTask);
        if (existing is not null)
        {
            return existing;
        }

        Task detach = _owner.DetachAfterGeneration(this, sourceGeneration);
        return Interlocked.CompareExchange(ref _detachTask, detach, null) ?? detach;
    }

    internal void Fail(Exception failure)
    {
        _owner.Fail(this, failure ?? throw new ArgumentNullException(nameof(failure)));
    }

    public async ValueTask DisposeAsync()
    {
        await DetachAsync().ConfigureAwait(false);
    }

    private static void ObserveMaximum(ref long target, long candidate)
    {
        long observed = Volatile.Read(in target);
        // Keeps the running maximum. With target 5 and candidate 7, if another thread stores 9
        // first, the failed exchange returns 9 and the loop ends without lowering it.
        while (candidate > observed)
        {
            long original = Interlocked.CompareExchange(ref target, candidate, observed);
            if (original == observed)
            {
                return;
            }

            observed = original;
        }
    }

    private readonly record struct FailureNotification(
        SharedPacketOutputAttachment Attachment,
        Exception Failure);
}
