using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>Результат импорта: готовые сцены и общий текст телесуфлёра.</summary>
public sealed class ImportedPresentation
{
    /// <summary>
    /// The scene list is kept as given, not copied, so later changes by the caller show through
    /// Scenes.
    /// </summary>
    public ImportedPresentation(List<Scene> scenes, string? teleprompterText)
    {
        ArgumentNullException.ThrowIfNull(scenes);
        Scenes = scenes;
        TeleprompterText = teleprompterText;
    }

    public List<Scene> Scenes { get; }

    /// <summary>Общий телесуфлёр проекта. Null, если источник не содержит текста/заметок.</summary>
    public string? TeleprompterText { get; }

    /// <summary>
    /// Counts every warning, even ones past the diagnostics cap, so it can exceed the number of
    /// warning entries in Diagnostics.
    /// </summary>
    public int WarningCount { get; init; }
    public IReadOnlyList<DocumentImportDiagnostic> Diagnostics { get; init; } = [];
}
