/*
 * Holds one claim on a shared video encoder session record and coordinates attaching a packet
 * consumer, terminal draining, failure reporting and releasing the claim. AttachAsync and
 * DisposeAsync each create one TaskCompletionSource under the lock, so repeat callers share the
 * same task while the work runs in the background. ReleaseClaimAsync runs the registry release at
 * most once per instance. A failed attach, an attachment failure callback or disposal can each
 * trigger it. The highest submitted GPU generation is tracked so release and terminal drain use
 * the latest queued work. Disposal waits for any attach in progress, releases the claim, and
 * surfaces the encoder's terminal failure ahead of cleanup errors.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Vortice.Direct3D11;
using CallaVia.Studio.Domain;

namespace CallaVia.Studio.Engine.Windows.Components;

	/// <summary>
	/// All mutable task slots are assigned under _sync, and each one is set once and never cleared,
	/// so every operation is one-shot.
	/// </summary>
	internal sealed class SharedVideoEncoderReservation : IAsyncDisposable
	{
	    private readonly SharedVideoEncoderSessionRegistry _registry;
	    private readonly SharedVideoEncoderSessionRegistry.SessionRecord _record;
    private SharedPacketOutputAttachment? _attachment;
    private Task? _attachTask;
    private Task? _claimReleaseTask;
	    private Task? _terminalDrainTask;
	    private Task? _disposeTask;
	    /// <summary>
	    /// First recorded terminal failure of the encoder. It is written only by compare-exchange
	    /// against null, so later failures never replace it.
	    /// </summary>
	    private Exception? _attachmentFailure;
	    /// <summary>
	    /// A 0/1 flag set once a terminal drain has begun and passed to the registry when the claim
	    /// is released.
	    /// </summary>
	    private int _terminalDrainAnnounced;
		    private readonly Lock _sync = new();
		    /// <summary>
		    /// -1 means no submission has been observed yet. The value only ever grows.
		    /// </summary>
		    private long _lastSubmittedGeneration = -1;

	    internal SharedVideoEncoderReservation(
	        SharedVideoEncoderSessionRegistry registry,
	        SharedVideoEncoderSessionRegistry.SessionRecord record)
	    {
	        _registry = registry;
	        _record = record;
	    }

		    internal ID3D11SharedVideoEncoderBackend GetD3D11Backend()
		    {
		        return _record.Entry.GetD3D11Backend();
		    }

		    internal void ObserveSharedGpuSubmission(SharedGpuFrameSubmissionResult result)
		    {
		        var generation = result.LatestQueuedGeneration;
		        // Negative generations carry no queued work and are ignored.
		        if (generation < 0)
		            return;

		        var observed = Volatile.Read(ref _lastSubmittedGeneration);
		        // Lock-free maximum. For example, if observed is 5 and generation is 7, the loop
		        // tries to write 7. If another thread stored 9 first, prior becomes 9 and the loop
		        // exits because 7 is not greater than 9.
		        while (generation > observed)
		        {
		            var prior = Interlocked.CompareExchange(
		                ref _lastSubmittedGeneration,
		                generation,
		                observed);
		            if (prior == observed)
		                return;
		            observed = prior;
		        }
		    }

		    internal long PublishTerminalDrainGeneration(ref long cutoffGeneration)
		    {
		        // Passes the highest generation seen so far alongside the caller's cutoff, which
		        // the entry may update through the ref.
		        var submitted = Volatile.Read(ref _lastSubmittedGeneration);
		        return _record.Entry.PublishTerminalDrainGeneration(
		            ref cutoffGeneration,
		            submitted);
		    }

		    internal Task WaitForGenerationCompletedAsync(
		        long sourceGeneration)
		    {
		        return _record.Entry.WaitForGenerationCompletedAsync(
		            sourceGeneration);
		    }

		    internal Task BeginTerminalDrainAsync(long sourceGeneration)
		    {
		        var current = Volatile.Read(ref _terminalDrainTask);
		        if (current is not null)
		            return current;

		        Task createdTask;
		        // Double-checked: the lock-free read above serves repeat calls, and this re-check
		        // makes concurrent first calls share one drain task.
		        using (_sync.EnterScope())
		        {
		            current = _terminalDrainTask;
		            if (current is not null)
		                return current;
		            // A drain cannot begin once the claim release has started. The flag is set
		            // under the same lock, so any release created later reads it as 1.
		            if (_claimReleaseTask is not null)
		                throw new ObjectDisposedException(nameof(SharedVideoEncoderReservation));

		            Volatile.Write(ref _terminalDrainAnnounced, 1);
		            createdTask = _registry.BeginTerminalDrainAsync(
		                _record,
		                sourceGeneration);
		            _terminalDrainTask = createdTask;
		        }
		        return createdTask;
		    }

		    internal bool TryFailAttachment(Exception failure)
	    {
	        ArgumentNullException.ThrowIfNull(failure);

	        SharedPacketOutputAttachment? attachment;
	        // The attachment is read under the lock, but Fail is called outside it so its
	        // callbacks cannot run while _sync is held.
	        using (_sync.EnterScope())
	            attachment = _attachment;
	        // Returns false when attach has not finished or failed, because no attachment exists
	        // yet.
	        if (attachment is null)
	            return false;

	        attachment.Fail(failure);
	        return true;
	    }

    internal Task AttachAsync(
        string ownerIdentity,
        Action<SharedEncodedVideoPacket> packetHandler,
        Action<Exception> failureObserver)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerIdentity);
        ArgumentNullException.ThrowIfNull(packetHandler);
        ArgumentNullException.ThrowIfNull(failureObserver);

        TaskCompletionSource owner;
        Task returnedTask;
        using (_sync.EnterScope())
        {
            if (_disposeTask is not null)
                throw new ObjectDisposedException(nameof(SharedVideoEncoderReservation));

            // Later calls get the first attach task even when they pass different arguments.
            var current = _attachTask;
            if (current is not null)
                return current;

            owner = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            returnedTask = owner.Task;
            _attachTask = returnedTask;
        }

        // Not awaited. RunAttachAsync catches every exception and reports through owner, so
        // nothing escapes unobserved.
        _ = RunAttachAsync(ownerIdentity, packetHandler, failureObserver, owner);
        return returnedTask;
    }

    public ValueTask DisposeAsync()
    {
        var current = Volatile.Read(ref _disposeTask);
        if (current is not null)
            return new ValueTask(current);

        TaskCompletionSource owner;
        Task returnedTask;
        Task? attachTask;
        using (_sync.EnterScope())
        {
            current = _disposeTask;
            if (current is not null)
                return new ValueTask(current);

            owner = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            returnedTask = owner.Task;
            _disposeTask = returnedTask;
            // The attach task is captured under the same lock that sets _disposeTask. An attach is
            // therefore either awaited by disposal or rejected with ObjectDisposedException.
            attachTask = _attachTask;
        }

        _ = RunDisposeAsync(attachTask, owner);
        return new ValueTask(returnedTask);
    }

    private async Task RunAttachAsync(
        string ownerIdentity,
        Action<SharedEncodedVideoPacket> packetHandler,
        Action<Exception> failureObserver,
        TaskCompletionSource owner)
    {
        try
        {
            // The entry's failure callback is wrapped so that every attachment failure also
            // releases this claim.
            var attachment = await _record.Entry.AttachAsync(
                ownerIdentity,
                packetHandler,
                failure => HandleAttachmentFailure(failureObserver, failure))
                .ConfigureAwait(false);
            using (_sync.EnterScope())
                _attachment = attachment;
            owner.TrySetResult();
        }
        catch (Exception failure)
        {
            // The claim is released before the returned task faults, so a caller awaiting
            // AttachAsync sees the release already finished. Cleanup errors are logged and the
            // original exception is kept.
            await ReleaseClaimPreservingFailureAsync(
                failure).ConfigureAwait(false);
            owner.TrySetException(failure);
        }
    }

    private async Task RunDisposeAsync(
        Task? attachTask,
        TaskCompletionSource owner)
    {
        List<Exception>? failures = null;
        if (attachTask is not null)
        {
            // Attach errors are already reported through the attach task, so disposal only waits
            // for attach to settle.
            try { await attachTask.ConfigureAwait(false); }
            catch { }
        }

        SharedPacketOutputAttachment? attachment;
        using (_sync.EnterScope())
            attachment = _attachment;

        try
        {
            // If the failure path already started the release, that task is reused and its earlier
            // arguments apply instead of these.
            await ReleaseClaimAsync(
                attachment,
	                Volatile.Read(ref _lastSubmittedGeneration))
	                .ConfigureAwait(false);
	        }
	        catch (Exception failure)
	        {
	            (failures ??= new List<Exception>()).Add(failure);
	        }

	        // The encoder's own terminal failure is recorded unless a failure is already stored.
	        var failedEncoder = _record.Entry.GetTerminalFailure();
	        if (failedEncoder is not null)
	        {
	            Interlocked.CompareExchange(
	                ref _attachmentFailure,
	                failedEncoder,
	                null);
	        }

	        var observedFailure = Volatile.Read(ref _attachmentFailure);
	        if (observedFailure is not null)
        {
            if (failures is not null)
            {
                foreach (var failure in failures)
                {
                    // The reported failure is excluded so it is not logged a second time as a
                    // cleanup error.
                    if (!ReferenceEquals(failure, observedFailure))
                        Engine.Diagnostics.DiagnosticsLogger.Error(
                            nameof(SharedVideoEncoderReservation),
	                            $"Reservation cleanup after {observedFailure.GetType().Name} failed: {failure}");
	                }
	            }
	            owner.TrySetException(observedFailure);
	            return;
	        }

        // No terminal failure: completes with success, or with the collected release error.
        Complete(owner, failures);
    }

    /// <summary>
    /// The first caller's attachment and generation are used. Later callers only receive the
    /// existing task; their arguments are ignored.
    /// </summary>
    private Task ReleaseClaimAsync(
	        SharedPacketOutputAttachment? attachment = null,
	        long drainGeneration = -1)
    {
	        var current = Volatile.Read(ref _claimReleaseTask);
	        if (current is not null)
	            return current;

	        TaskCompletionSource owner;
	        using (_sync.EnterScope())
	        {
	            current = _claimReleaseTask;
	            if (current is not null)
	                return current;
	            owner = new TaskCompletionSource(
	                TaskCreationOptions.RunContinuationsAsynchronously);
	            current = owner.Task;
	            Volatile.Write(ref _claimReleaseTask, current);
	        }

	        _ = RunReleaseClaimAsync(attachment, drainGeneration, owner);
	        return current;
	}

    private async Task RunReleaseClaimAsync(
        SharedPacketOutputAttachment? attachment,
	        long drainGeneration,
	        TaskCompletionSource owner)
	{
	        try
	        {
	            await _registry.ReleaseAsync(
	                _record,
	                attachment,
	                drainGeneration,
	                terminalDrainAnnounced: Volatile.Read(ref _terminalDrainAnnounced) != 0)
	                .ConfigureAwait(false);
	            owner.TrySetResult();
	        }
	        catch (Exception failure)
	        {
	            owner.TrySetException(failure);
	        }
	}

    private async Task ReleaseClaimPreservingFailureAsync(Exception originalFailure)
    {
        try
        {
	            await ReleaseClaimAsync().ConfigureAwait(false);
        }
        catch (Exception cleanupFailure)
        {
            Engine.Diagnostics.DiagnosticsLogger.Error(
                nameof(SharedVideoEncoderReservation),
                $"Reservation cleanup after {originalFailure.GetType().Name} failed: {cleanupFailure}");
        }
    }

    private void HandleAttachmentFailure(
        Action<Exception> failureObserver,
        Exception failure)
    {
        // Prefers the encoder's terminal failure over the exception passed to the callback. The
        // callback's own exception is used for this notification only and is not recorded.
        var encoderFailure = _record.Entry.GetTerminalFailure();
        if (encoderFailure is not null)
            Interlocked.CompareExchange(ref _attachmentFailure, encoderFailure, null);

        var terminalFailure = Volatile.Read(ref _attachmentFailure) ?? failure;
        try
        {
            failureObserver(terminalFailure);
        }
        finally
        {
            // In finally so the claim is released even if the observer throws. It is not awaited,
            // and cleanup errors are logged.
            _ = ReleaseFaultedClaimAsync(terminalFailure);
        }
    }

    private async Task ReleaseFaultedClaimAsync(Exception originalFailure)
    {
        try
        {
            await ReleaseClaimAsync().ConfigureAwait(false);
        }
        catch (Exception cleanupFailure)
        {
            Engine.Diagnostics.DiagnosticsLogger.Error(
                nameof(SharedVideoEncoderReservation),
                $"Faulted reservation cleanup after {originalFailure.GetType().Name} failed: {cleanupFailure}");
        }
    }

    private static void Complete(
        TaskCompletionSource owner,
        List<Exception>? failures)
    {
        // No errors gives success, one error is rethrown as is, and several are wrapped in an
        // AggregateException.
        if (failures is null)
        {
            owner.TrySetResult();
        }
        else if (failures.Count == 1)
        {
            owner.TrySetException(failures[0]);
        }
	        else
	        {
	            owner.TrySetException(new AggregateException(failures));
	        }
	    }
	}
