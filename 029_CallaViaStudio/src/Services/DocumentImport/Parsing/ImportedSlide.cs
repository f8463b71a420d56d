using System.Collections.Generic;
using System.Text.Json;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Editable representation of one imported presentation slide.
///
/// <para>The trailing <c>SourceId</c>/<c>Transition</c>/<c>Speaker</c>
/// members are optional, so callers may leave them unset.</para>
/// </summary>
public sealed record ImportedSlide(
    string Name,
    string BackgroundColor,
    string BackgroundImageKey,
    List<ImportedElement> Elements,
    string? Animations = null,
    IReadOnlyList<ImportedAnimation>? PresetAnimations = null,
    string? PrompterText = null,
    string? SourceId = null,
    SceneTransitionSettings? Transition = null,
    SceneSpeakerSettings? Speaker = null)
{
    /// <summary>
    /// Passthrough JSON payloads keyed by name. Null unless set.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }

    /// <summary>
    /// Raw scene element DTOs preserved alongside the imported elements.
    /// Empty unless set.
    /// </summary>
    public IReadOnlyList<SceneElementDto> PreservedElements { get; init; } = System.Array.Empty<SceneElementDto>();
}
