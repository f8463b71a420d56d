using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services;

/// <summary>Clones ready for insertion as well as produced resources that remain caller-owned until commit.</summary>
public sealed record ElementTransferResult(
    IReadOnlyList<SceneElement> Elements,
    IReadOnlyList<AnimationEntryDto> Animations);

/// <summary>Elements are not in a layer until <see cref="CommitResources"/> has persisted caller-owned resources.</summary>
public sealed class StagedElementTransferResult : IAsyncDisposable
{
    private readonly IProjectResourceTransferBatch _resourceBatch;
    private bool _committed;

    internal StagedElementTransferResult(ElementTransferResult result, IProjectResourceTransferBatch resourceBatch)
    {
        Result = result ?? throw new ArgumentNullException(nameof(result));
        _resourceBatch = resourceBatch ?? throw new ArgumentNullException(nameof(resourceBatch));
    }

    public ElementTransferResult Result { get; }

    public void CommitResources()
    {
        // Repeat calls return early, so the batch is committed only once.
        if (_committed) return;
        _resourceBatch.Commit();
        // Set only after Commit returns, so a throwing commit can be retried.
        _committed = true;
    }

    /// <summary>
    /// Disposal always releases the batch, even after a commit; the batch itself decides what
    /// disposal does to resources it has already saved.
    /// </summary>
    public ValueTask DisposeAsync() => _resourceBatch.DisposeAsync();
}
