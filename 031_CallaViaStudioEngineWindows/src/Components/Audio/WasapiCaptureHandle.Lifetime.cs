using System.Runtime.ExceptionServices;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

public sealed partial class WasapiCaptureHandle
{
    /// <summary>
    /// Releases this handle's lease on the shared source. A failed release is kept and rethrown by
    /// every later call, so it is never reported as success.
    /// </summary>
    public void Dispose()
    {
        using (_lifecycleLock.EnterScope())
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                _applicationDisposeFailure?.Throw();
                return;
            }

            Volatile.Write(ref _isRunning, 0);
        }

        try
        {
            _lease.Dispose();
        }
        catch (Exception failure)
        {
            _applicationDisposeFailure = ExceptionDispatchInfo.Capture(failure);
            throw;
        }
    }
}
