using System;
using System.Threading.Tasks;
using CallaVia.Studio.Camera.Abstractions;

namespace CallaVia.Studio.Camera;

/// <summary>
/// Property-page fallback for platforms or builds that expose no native
/// driver UI. Callers always receive an explicit "not handled" result.
/// </summary>
public sealed class NoopCameraPropertyPageService : ICameraPropertyPageService
{
    public bool IsSupported => false;

    /// <summary>
    /// Returns false without showing anything, so callers must fall back to their own handling.
    /// </summary>
    public Task<bool> TryShowAsync(string deviceName, IntPtr ownerHandle)
    {
        return Task.FromResult(false);
    }
}
