using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// The editor's exchange model of a presentation, as the .vlsp and .jpres writers read it: slides
/// in order, each with its elements as typed boxes carrying their properties as JSON.
/// </summary>
public sealed class Presentation
{
    public string Title { get; set; } = string.Empty;
    public string? TeleprompterText { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<Slide> Slides { get; } = [];
}

public sealed class Slide
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int Order { get; set; }
    public string? SourceId { get; set; }
    public string? Name { get; set; }
    public SceneSpeakerSettings? Speaker { get; set; }
    public string? BackgroundColor { get; set; }
    public string? BackgroundImageKey { get; set; }
    public string? PrompterText { get; set; }
    public IReadOnlyList<ImportedAnimation>? PresetAnimations { get; set; }
}

public sealed class Element
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string? SourceId { get; set; }
    public Guid SlideId { get; set; }
    public ElementType Type { get; set; }
    public ElementBounds Bounds { get; set; } = new(0, 0, 0, 0);
    public bool IsVisible { get; set; } = true;
    public double Opacity { get; set; } = 1;
    public int ZIndex { get; set; }
    public string PropertiesJson { get; set; } = "{}";
    /// <summary>The stored asset a media, map or formula element shows, when it has one.</summary>
    public MediaAsset? MediaAsset { get; set; }
}

public sealed record MediaAsset(string StorageKey);

/// <summary>A built export: its bytes, content type and file extension.</summary>
public sealed record ExportArtifact(byte[] Bytes, string ContentType, string Extension);
