/*
 * Immutable records describe one AI presentation generation run: the request holding topic, slide
 * count, style, layout and reference inputs, and progress reports.
 */
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.Services.AiSlideGeneration;

public sealed record AiPresentationGenerationRequest(
    string Topic,
    int SlideCount,
    GenerationLanguage Language,
    PresentationStyle Style,
    string ReferenceText,
    IReadOnlyList<TableReference> ReferenceTables,
    bool GenerateImages,
    LayoutMode Mode,
    SpeakerZone SpeakerZone,
    string ThemeId,
    GenerationVerbosity Verbosity,
    string PresentationName,
    bool HideSpeakerTextBackdrop,
    bool GeneratePrompterText);

/// <summary>
/// Progress is passed as a Completed count against a Total count, with Status and Message as free
/// text.
/// </summary>
public sealed record AiGenerationProgress(string Status, string Message, int Completed, int Total);
