/*
 * Hands out leases on a project storage context created for one clipboard payload id. The lease
 * checks that the context is open when it is created and disposes the context exactly once.
 */
using System;
using System.Threading;

namespace CallaVia.Studio.Services;

public sealed class ClipboardStorageLeaseFactory : IClipboardStorageLeaseFactory
{
    private readonly IProjectArchiveOperations _archiveOperations;

    public ClipboardStorageLeaseFactory(IProjectArchiveOperations archiveOperations)
    {
        _archiveOperations = archiveOperations ??
            throw new ArgumentNullException(nameof(archiveOperations));
    }

    public IClipboardStorageLease Create(Guid payloadId)
    {
        // Guid.Empty is rejected before any storage context is created.
        if (payloadId == Guid.Empty)
            throw new ArgumentException("Payload id must not be empty.", nameof(payloadId));
        return new ClipboardStorageLease(_archiveOperations.CreateStorageContext(payloadId));
    }

    private sealed class ClipboardStorageLease : IClipboardStorageLease
    {
        private int _isDisposed;

        public ClipboardStorageLease(ProjectStorageContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            // Fails the lease at creation if the context is already closed.
            Context.ThrowIfClosed();
        }

        public ProjectStorageContext Context { get; }

        public void Dispose()
        {
            // The exchange lets repeated or concurrent Dispose calls reach Context.Dispose only
            // once.
            if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
                return;
            Context.Dispose();
        }
    }
}
