namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// Metadata attached to a property-backed animation. The source element is
/// intentionally nullable so imports can preserve an unresolved sequence
/// reference without deleting the unrelated animation.
/// </summary>
public sealed record AnimationInteractionOptions
{
    public AnimationInteractionOptions(
        string sequenceId,
        string? sourceElementId,
        AnimationRestartMode restart = AnimationRestartMode.WhenNotActive)
    {
        // Whitespace-only ids are rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(sequenceId);
        if (sourceElementId is not null)
        {
            // Null means the source is still unresolved, but an empty or whitespace source is
            // rejected, so a resolved source always has content.
            ArgumentException.ThrowIfNullOrWhiteSpace(sourceElementId);
        }
        // Rejects numeric values cast to the enum that are not named members.
        if (!Enum.IsDefined(restart))
        {
            throw new ArgumentOutOfRangeException(nameof(restart));
        }
        SequenceId = sequenceId;
        SourceElementId = sourceElementId;
        Restart = restart;
    }
    /// <summary>Identifies the action group within its target element.</summary>
    public string SequenceId { get; }
    /// <summary>Element that owns the trigger region; null until the source is resolved.</summary>
    public string? SourceElementId { get; }
    public AnimationRestartMode Restart { get; }
}

/// <summary>A playback epoch for one action-local sequence.</summary>
public readonly record struct AnimationInteractiveRun(
    TimeSpan StartedAt,
    long ActivationOrder);
