/*
 * Fans each encoded packet out to a list of attachments and manages how they detach. Publish and
 * CompleteGeneration walk a copy of the list taken under the lock, so handlers run without holding
 * it. Detach stops an attachment from accepting packets, awaits its drain and only then removes
 * it. A graceful detach parks a completion source per attachment until its generation completes or
 * it fails, then runs the plain detach and forwards that outcome.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// The outputs attached to one shared encoder session. Each packet goes to every attachment that
/// accepts it; a handler that throws faults only its own attachment.
/// </summary>
internal sealed class SharedPacketOutputAttachmentSet
{
    /// <summary>
    /// Guards the two collections only; no handler, drain or completion runs while it is held.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly List<SharedPacketOutputAttachment> _attachments = [];
    /// <summary>
    /// An entry lives from DetachAfterGeneration until CompleteGracefulDetach removes it.
    /// </summary>
    private readonly Dictionary<SharedPacketOutputAttachment, TaskCompletionSource> _gracefulDetaches = [];

    internal SharedPacketOutputAttachment Attach(
        string ownerIdentity,
        Action<SharedEncodedVideoPacket> packetHandler,
        Action<Exception> failureObserver)
    {
        ArgumentNullException.ThrowIfNull(packetHandler);
        ArgumentNullException.ThrowIfNull(failureObserver);
        var attachment = new SharedPacketOutputAttachment(this, ownerIdentity, packetHandler, failureObserver);
        lock (_gate) _attachments.Add(attachment);
        return attachment;
    }

    internal void Publish(SharedEncodedVideoPacket packet)
    {
        // Attachments added during this publish first see the next packet.
        foreach (var attachment in Snapshot())
        {
            // Release is reached only after a successful TryAcquire, so the two stay paired.
            if (!attachment.TryAcquire(packet))
                continue;
            try
            {
                attachment.Invoke(packet);
                // Delivery is recorded only when the handler returned without throwing.
                attachment.ObserveDelivered(packet);
            }
            catch (Exception failure)
            {
                // The loop goes on, so one failing handler does not stop the others.
                Fail(attachment, failure);
            }
            finally
            {
                attachment.Release();
            }
        }
    }

    internal void CompleteGeneration(long sourceGeneration)
    {
        foreach (var attachment in Snapshot())
        {
            if (attachment.ObserveGenerationCompleted(sourceGeneration))
                CompleteGracefulDetach(attachment);
        }
    }

    internal async Task Detach(SharedPacketOutputAttachment attachment)
    {
        // Accepting stops before the drain is awaited, and removal waits for the drain.
        attachment.StopAccepting();
        await attachment.DrainCompletion.ConfigureAwait(false);
        lock (_gate) _attachments.Remove(attachment);
    }

    /// <summary>Detaches once the encoder has completed the given generation.</summary>
    internal Task DetachAfterGeneration(SharedPacketOutputAttachment attachment, long sourceGeneration)
    {
        // True means the generation is already complete, so detach starts at once.
        if (attachment.BeginGracefulDetach(sourceGeneration))
            return Detach(attachment);
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate) _gracefulDetaches[attachment] = completion;
        // The generation may have completed between the check and the registration.
        if (attachment.ObserveGenerationCompleted(-1))
            CompleteGracefulDetach(attachment);
        return completion.Task;
    }

    internal void Fail(SharedPacketOutputAttachment attachment, Exception failure)
    {
        // The failure notification is queued only if TryBeginFailureNotification accepts this
        // failure.
        if (attachment.TryBeginFailureNotification(failure))
            attachment.QueueFailureNotification(failure);
        // A faulted attachment stops at once; a waiting graceful detach completes with its drain.
        CompleteGracefulDetach(attachment);
    }

    /// <summary>
    /// Detaches every current attachment concurrently.
    /// </summary>
    internal Task StopAsync() => Task.WhenAll(Snapshot().Select(Detach));

    internal Task FailAsync(Exception failure)
    {
        var attachments = Snapshot();
        // Every attachment in the snapshot is failed before any detach begins.
        foreach (var attachment in attachments)
            Fail(attachment, failure);
        return Task.WhenAll(attachments.Select(Detach));
    }

    private SharedPacketOutputAttachment[] Snapshot()
    {
        lock (_gate) return _attachments.ToArray();
    }

    private void CompleteGracefulDetach(SharedPacketOutputAttachment attachment)
    {
        TaskCompletionSource? completion;
        lock (_gate)
        {
            // The first caller to remove the entry runs the detach; any later caller returns here.
            if (!_gracefulDetaches.Remove(attachment, out completion))
                return;
        }

        // The detach outcome, including its inner exceptions, is copied to the parked completion
        // on the default scheduler.
        Detach(attachment).ContinueWith(
            task =>
            {
                if (task.Exception is { } exception) completion.TrySetException(exception.InnerExceptions);
                else completion.TrySetResult();
            },
            TaskScheduler.Default);
    }
}
