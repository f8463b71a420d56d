/*
 * Adapts a caller-supplied delegate to IDeckTarget, so opening a presentation runs whatever
 * function the owner provides.
 */
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.ViewModels.AiGeneration;

public sealed class ProjectDeckTarget : IDeckTarget
{
    private readonly Func<string, CancellationToken, Task<int?>> _openPresentation;

    public ProjectDeckTarget(Func<string, CancellationToken, Task<int?>> openPresentation)
    {
        _openPresentation = openPresentation ?? throw new ArgumentNullException(nameof(openPresentation));
    }

    public Task<int?> OpenPresentationAsync(string filePath, CancellationToken ct)
    {
        // Null, empty or whitespace paths throw here before the delegate runs; its nullable int
        // result is returned unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        return _openPresentation(filePath, ct);
    }
}
