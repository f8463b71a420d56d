namespace CallaVia.Studio.Domain.Project;

/// <summary>
/// Immutable fact published when a prepared publication commits or abandons.
/// </summary>
public sealed record SlidePublicationCompletedEvent(long Generation, bool Committed);
