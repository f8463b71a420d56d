/*
 * Immutable record holding the parameters of a generation request; only the first five parameters
 * must be supplied.
 */
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Services.EditorApi.Contracts;

/// <summary>
/// Omitted arguments default to generating images, slideshow layout, the "minimal" theme, medium
/// verbosity, an empty name, and no prompter text.
/// </summary>
public sealed record DirectGenerationRequest(
    string Topic,
    int SlideCount,
    GenerationLanguage Language,
    PresentationStyle Style,
    Guid OrganizationId,
    string? ReferenceText = null,
    bool GenerateImages = true,
    IReadOnlyList<TableReference>? ReferenceTables = null,
    LayoutMode Mode = LayoutMode.Slideshow,
    SpeakerZone? SpeakerZone = null,
    string ThemeId = "minimal",
    GenerationVerbosity Verbosity = GenerationVerbosity.Medium,
    string PresentationName = "",
    bool HideSpeakerTextBackdrop = false,
    bool GeneratePrompterText = false
);
