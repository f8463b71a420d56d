/*
 * Internal contracts for trying to acquire a disposable GPU device lease; the rebuild variant also
 * reports whether a lease is available.
 */
using System.Diagnostics.CodeAnalysis;

namespace CallaVia.Studio.Core;

internal interface IGpuDeviceLeaseSource
{
    bool TryAcquire([NotNullWhen(true)] out IDisposable? lease);
}

internal interface IGpuDeviceRebuildLeaseSource : IGpuDeviceLeaseSource
{
    bool IsAvailable { get; }
}
