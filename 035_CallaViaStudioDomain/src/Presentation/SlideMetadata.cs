/*
 * Plain per-slide data with defaults: a new Guid, an empty title, a 1920x1080 size and an optional
 * background resource. It raises no change notifications.
 */
using Avalonia;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Domain.Presentation;

/// <summary>
/// Метаданные слайда
/// </summary>
public class SlideMetadata
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;
    public Size Size { get; set; } = new(1920, 1080);
    public ResourceReference? BackgroundResource { get; set; }
}
