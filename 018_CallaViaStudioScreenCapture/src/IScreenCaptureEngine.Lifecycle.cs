using CallaVia.Studio.ScreenCapture.Models;

namespace CallaVia.Studio.ScreenCapture;

/// <summary>
/// RetirementHandle defaults to null, so engines that have no asynchronous native cleanup need not
/// implement it.
/// </summary>
public partial interface IScreenCaptureEngine : IDisposable
{
    void Start();
    void Stop();
    IAsyncCaptureRetirement? RetirementHandle => null;
}

/// <summary>Explicit opt-in for synchronous engine start that preserves compatibility with existing implementations.</summary>
public interface ICancellableScreenCaptureStart
{
    /// <summary>
    /// A separate interface, so existing engines keep the plain Start() and callers test for this
    /// one to pass cancellation.
    /// </summary>
    void Start(CancellationToken cancellationToken);
}

/// <summary>Native-resource ownership interface for capture implementations.</summary>
public interface IAsyncCaptureRetirement : IAsyncDisposable
{
    /// <summary>
    /// Verifies that synchronous retirement waiting is safe from the current thread context.
    /// </summary>
    void VerifyRetirementWaitAccess();
}

/// <summary>
/// Device listing is asynchronous and returns a read-only snapshot.
/// </summary>
public partial interface IScreenEnumerator
{
    Task<IReadOnlyList<ScreenCaptureDevice>> GetAllDevicesAsync();
}
