/*
 * Moves a fixed list of consumers from one presentation session to another: every consumer is
 * first detached from the previous session in list order, then every consumer is attached to the
 * next session in list order. Each step is timed under the session's id and the consumer's type
 * name. If a detach throws, the consumers already touched are reattached to the previous session.
 * If an attach throws, the next session is detached again in reverse order and the previous
 * session is reattached to all consumers. The switch reports failure through the bool result and
 * the out error instead of throwing.
 */
using System;
using System.Collections.Generic;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

/// <summary>
/// Switches consumers in their captured registry order and rolls prior consumers
/// back if a later consumer rejects the replacement session.
/// </summary>
public sealed class ActiveDocumentRouter : IActiveDocumentRouter
{
    /// <summary>
    /// Captured once at construction; its order fixes the detach and attach order and the reverse
    /// order used when undoing attaches.
    /// </summary>
    private readonly IReadOnlyList<IActiveDocumentConsumer> _consumers;

    public ActiveDocumentRouter(IReadOnlyList<IActiveDocumentConsumer> consumers)
    {
        _consumers = consumers ?? throw new ArgumentNullException(nameof(consumers));
    }

    public bool TrySwitch(
        PresentationDocumentSession? previous,
        PresentationDocumentSession? next,
        out Exception? error)
    {
        // The same session on both sides, including null to null, is a successful no-op, so
        // consumers are not detached from and reattached to the document they keep.
        if (ReferenceEquals(previous, next))
        {
            error = null;
            return true;
        }

        // Declared outside the loop so the catch knows which consumer threw: after a failure it
        // holds that consumer's index.
        var detachedCount = 0;
        try
        {
            if (previous is not null)
            {
                for (; detachedCount < _consumers.Count; detachedCount++)
                {
                    using var _ = new DocumentLifecycleTiming(
                        previous.SessionId,
                        "detach:" + _consumers[detachedCount].GetType().Name);
                    _consumers[detachedCount].DetachDocument(previous);
                }
            }
        }
        catch (Exception exception)
        {
            // Example with three consumers where index 1 throws on detach: detachedCount is 1, so
            // consumers 0 and 1 get the previous session again and consumer 2, never detached, is
            // left alone.
            error = RollBackDetachedConsumers(previous, detachedCount, exception);
            return false;
        }

        var attachedCount = 0;
        try
        {
            // A null next session leaves all consumers detached and still counts as success.
            if (next is not null)
            {
                for (; attachedCount < _consumers.Count; attachedCount++)
                {
                    using var _ = new DocumentLifecycleTiming(
                        next.SessionId,
                        "attach:" + _consumers[attachedCount].GetType().Name);
                    _consumers[attachedCount].AttachDocument(next);
                }
            }

            error = null;
            return true;
        }
        catch (Exception exception)
        {
            error = RollBackFailedAttach(previous, next, attachedCount, exception);
            return false;
        }
    }

    private Exception RollBackDetachedConsumers(
        PresentationDocumentSession? previous,
        int detachedCount,
        Exception originalError)
    {
        List<Exception>? rollbackErrors = null;
        // The bound is inclusive, so the consumer whose detach threw is also handed the previous
        // session again.
        for (var index = 0; index <= detachedCount && index < _consumers.Count; index++)
        {
            try
            {
                _consumers[index].AttachDocument(previous);
            }
            catch (Exception rollbackError)
            {
                (rollbackErrors ??= new List<Exception>()).Add(rollbackError);
            }
        }

        return CombineErrors(originalError, rollbackErrors);
    }

    private Exception RollBackFailedAttach(
        PresentationDocumentSession? previous,
        PresentationDocumentSession? next,
        int attachedCount,
        Exception originalError)
    {
        List<Exception>? rollbackErrors = null;
        // Walks back from the consumer whose attach threw down to the first, detaching the next
        // session in reverse attach order; a failure at index 2 detaches from 2, then 1, then 0.
        for (var index = attachedCount; index >= 0 && index < _consumers.Count; index--)
        {
            try
            {
                _consumers[index].DetachDocument(next);
            }
            catch (Exception rollbackError)
            {
                (rollbackErrors ??= new List<Exception>()).Add(rollbackError);
            }
        }

        // Every consumer was detached from the previous session before any attach began, so all of
        // them are reattached, not only those that took the next session.
        if (previous is not null)
        {
            for (var index = 0; index < _consumers.Count; index++)
            {
                try
                {
                    _consumers[index].AttachDocument(previous);
                }
                catch (Exception rollbackError)
                {
                    (rollbackErrors ??= new List<Exception>()).Add(rollbackError);
                }
            }
        }

        return CombineErrors(originalError, rollbackErrors);
    }

    private static Exception CombineErrors(
        Exception originalError,
        IReadOnlyCollection<Exception>? rollbackErrors)
    {
        // With no rollback failures the original exception is returned unchanged; otherwise it
        // goes first in an AggregateException, followed by each rollback error in the order
        // caught.
        if (rollbackErrors is null || rollbackErrors.Count == 0)
            return originalError;

        var errors = new List<Exception>(rollbackErrors.Count + 1) { originalError };
        errors.AddRange(rollbackErrors);
        return new AggregateException(
            "Active-document switch and rollback both failed.",
            errors);
    }
}
