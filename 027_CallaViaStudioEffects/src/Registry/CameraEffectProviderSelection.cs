using CallaVia.Studio.Effects.Abstractions;

namespace CallaVia.Studio.Effects.Registry;

/// <summary>
/// Describes a camera-effect provider selection attempt.
/// </summary>
/// <remarks>
/// Initializes a new instance of the
/// <see cref="CameraEffectProviderSelection"/> record.
/// </remarks>
/// <param name="Provider">
/// Selected provider; null when no provider could be selected.
/// </param>
/// <param name="Diagnostic">
/// Reason for the selection result.
/// </param>
/// <param name="Availability">Probed availability of the considered provider.</param>
/// <param name="Detail">Sanitized local detail associated with the result.</param>
public readonly record struct CameraEffectProviderSelection(
    ICameraEffectProvider? Provider,
    CameraEffectProviderSelectionDiagnostic Diagnostic,
    CameraEffectStatus? Availability,
    string? Detail)
{
    /// <summary>
    /// Gets a value indicating whether <see cref="Provider"/> should be used.
    /// </summary>
    public bool IsSelected =>
        this.Provider is not null
            && this.Diagnostic == CameraEffectProviderSelectionDiagnostic.None
            && this.Availability == CameraEffectStatus.Available;
}
