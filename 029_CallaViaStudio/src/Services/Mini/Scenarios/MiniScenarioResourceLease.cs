/*
 * Wraps one workspace reference and forwards validation, copy and read calls to it until disposed.
 * Dispose atomically clears the reference, so ReleaseLease runs at most once however many times or
 * threads dispose. Any forwarded call made after that throws ObjectDisposedException.
 */
namespace CallaVia.Studio.Services.Mini.Scenarios;

using CallaVia.Studio.Domain.Mini.Scenarios;

/// <summary>
/// A read reference to a resource workspace: keeps its files alive until disposed. Disposal is
/// idempotent and releases the reference once.
/// </summary>
internal sealed class MiniScenarioResourceLease : IAsyncDisposable, IDisposable
{
    private MiniScenarioResourceWorkspace? _workspace;

    internal MiniScenarioResourceLease(MiniScenarioResourceWorkspace workspace) => _workspace = workspace;

    /// <summary>
    /// Volatile read so a dispose on another thread is observed; a null reference means the lease
    /// is disposed.
    /// </summary>
    private MiniScenarioResourceWorkspace Workspace =>
        Volatile.Read(ref _workspace) ?? throw new ObjectDisposedException(nameof(MiniScenarioResourceLease));

    internal void ValidateExactResources(IReadOnlyList<ScenarioResource> resources) =>
        Workspace.ValidateExactResources(resources);

    internal Task CopyVerifiedResourceToAsync(ScenarioResource resource, Stream destination, CancellationToken cancellationToken) =>
        Workspace.CopyVerifiedResourceToAsync(resource, destination, cancellationToken);

    internal Task<byte[]> ReadResourceBytesAsync(ScenarioResource resource, CancellationToken cancellationToken) =>
        Workspace.ReadResourceBytesAsync(resource, cancellationToken);

    /// <summary>
    /// Only the caller that swaps out the non-null reference releases it; later calls see null and
    /// do nothing.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _workspace, null)?.ReleaseLease();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
