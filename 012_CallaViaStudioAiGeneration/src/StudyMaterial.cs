#nullable enable

using System.Collections.Immutable;
using System.Linq;

namespace CallaVia.Studio.Ai.Generation;

/// <summary>
/// One generated (or copied) study material. <paramref name="TitleRu"/> is the human-readable H1
/// and never becomes a filename. It is in Russian because study materials ship in Russian.
///
/// <para>
/// <see cref="Markdown"/> here is the model body alone.
/// </para>
/// </summary>
public sealed record StudyMaterial(
    StudyMaterialType Type,
    string TitleRu,
    string Markdown,
    bool IsAiGenerated,
    bool UsedFallback = false);

/// <summary>
/// Russian user-facing labels for every type, as the H1 written into the file and as the selector
/// text. These are deliberately NOT the filename stems.
/// </summary>
public static class StudyMaterialCatalog
{
    /// <summary>
    /// The fallback returns the enum name, so a type without a case here still gets a title, though
    /// it is not a Russian one.
    /// </summary>
    public static string TitleRu(StudyMaterialType type) => type switch
    {
        StudyMaterialType.Introduction => "Введение к уроку",
        StudyMaterialType.Notes => "Учебные заметки",
        StudyMaterialType.Glossary => "Глоссарий",
        StudyMaterialType.QuestionsAndTasks => "Вопросы и задания",
        StudyMaterialType.Summary => "Резюме урока",
        StudyMaterialType.Recommendations => "Рекомендации по теме",
        StudyMaterialType.Transcript => "Транскрипт видео",
        _ => type.ToString(),
    };

    /// <summary>Every type, in a fixed order.</summary>
    public static readonly ImmutableArray<StudyMaterialType> All =
        [
            StudyMaterialType.Introduction,
            StudyMaterialType.Notes,
            StudyMaterialType.Glossary,
            StudyMaterialType.QuestionsAndTasks,
            StudyMaterialType.Summary,
            StudyMaterialType.Recommendations,
            StudyMaterialType.Transcript,
        ];

    /// <summary>The subset that costs a content-generation call. Transcript never does.</summary>
    public static readonly ImmutableArray<StudyMaterialType> AiGenerated =
        [.. All.Where(IsAiGenerated)];

    /// <summary>
    /// Transcript is the only type that needs no content-generation call, so every other type,
    /// including any added later, is counted as AI-generated.
    /// </summary>
    public static bool IsAiGenerated(StudyMaterialType type) => type != StudyMaterialType.Transcript;
}
