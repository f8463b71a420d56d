/*
 * Lease whose first Dispose returns one activity of its kind to the owning shared source and
 * releases any CPU readback handle it holds.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace CallaVia.Studio.Services.CameraSources;

internal sealed class CameraSourceActivityLease : IDisposable
{
    SharedCameraSource? _owner;
    readonly CameraSourceActivityKind _kind;
    readonly IDisposable? _cpuReadback;

    internal CameraSourceActivityLease(SharedCameraSource owner, CameraSourceActivityKind kind, IDisposable? cpuReadback = null)
    {
        _owner = owner;
        _kind = kind;
        _cpuReadback = cpuReadback;
    }

    public void Dispose()
    {
        // Atomically clears the owner, so repeated or concurrent Dispose calls release the
        // activity at most once.
        var owner = Interlocked.Exchange(ref _owner, null);
        if (owner == null)
        {
            return;
        }

        try
        {
            owner.ReleaseActivity(_kind);
        }
        finally
        {
            // Runs even if ReleaseActivity throws, so the readback handle is still freed.
            _cpuReadback?.Dispose();
        }
    }
}
