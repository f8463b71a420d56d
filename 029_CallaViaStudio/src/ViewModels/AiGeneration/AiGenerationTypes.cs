/*
 * Steps of the AI generation wizard, reference kinds, and opening a presentation file.
 */
namespace CallaVia.Studio.ViewModels.AiGeneration;

public enum AiGenerationWizardStep { Input, EditText, Generating, Done }

/// <summary>
/// Document is another name for File.
/// </summary>
public enum AiReferenceKind { File, Url, Document = File }

public interface IDeckTarget {
    Task<int?> OpenPresentationAsync(string filePath, CancellationToken ct);
}
