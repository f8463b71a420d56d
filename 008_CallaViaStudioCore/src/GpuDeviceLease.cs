/*
 * Wraps a device snapshot together with an owner handle that is adopted after construction.
 * Dispose swaps the field to null before disposing it, so repeated or concurrent disposals release
 * the adopted owner only once. Any failure from that release is rethrown with its original stack
 * trace.
 */
using System.Threading;
namespace CallaVia.Studio.Core;

using System.Runtime.ExceptionServices;

/// <summary>Pins a published D3D11 immediate context for the lifetime of the lease.</summary>
public sealed class GpuDeviceLease : IDisposable
{
    private IDisposable? _owner;

    internal GpuDeviceLease(GpuDeviceSnapshot snapshot)
    {
        Snapshot = snapshot;
    }

    public GpuDeviceSnapshot Snapshot { get; }

    internal void Adopt(IDisposable owner)
    {
        _owner = owner;
    }

    public void Dispose()
    {
        Exception? failure = null;

        try
        {
            Interlocked.Exchange(ref _owner, null)?.Dispose();
        }
        catch (Exception exception)
        {
            failure = exception;
        }

        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
