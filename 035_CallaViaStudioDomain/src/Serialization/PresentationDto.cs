/*
 * Records for a stored presentation and its slides. Strings start empty and lists start as empty
 * lists, so a record built without them has no null there. BaseSize, Settings and
 * BackgroundResource stay nullable.
 */
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>Stored form of a legacy slide presentation.</summary>
public sealed record PresentationDto
{
    public string Title { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public DateTime ModifiedAt { get; init; }
    public SizeDto? BaseSize { get; init; }
    public List<SlideDto> Slides { get; init; } = [];
    public PresentationSettingsDto? Settings { get; init; }
}

/// <summary>Stored form of one legacy slide.</summary>
public sealed record SlideDto
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public ResourceReference? BackgroundResource { get; init; }
    public List<SceneElementDto> Elements { get; init; } = [];
}
