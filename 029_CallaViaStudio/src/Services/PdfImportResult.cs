using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;
/// <summary>
/// Represents the result of a PDF import operation.
/// </summary>
public record PdfImportResult
{
    /// <summary>
    /// Gets a value indicating whether the import operation was successful.
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Gets the list of imported scenes. Empty if the operation fails.
    /// </summary>
    public List<Scene> Scenes { get; init; } = new();

    /// <summary>
    /// Gets the number of pages that were successfully processed from the PDF document.
    /// </summary>
    public int ProcessedPages { get; init; }

    /// <summary>
    /// Gets an error message describing the reason for failure. Null when the operation succeeds.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Creates a successful import result containing the specified scenes.
    /// </summary>
    /// <param name="slides">The list of imported scenes to include in the result.</param>
    /// <returns>A successful PdfImportResult with the provided scenes and their count.</returns>
    public static PdfImportResult Success(List<Scene> slides) => new()
    {
        IsSuccess = true, Scenes = slides, ProcessedPages = slides.Count
    };

    /// <summary>
    /// Creates a failed import result with the specified error message.
    /// </summary>
    /// <param name="errorMessage">A description of why the import operation failed.</param>
    /// <returns>A failed PdfImportResult with the provided error message.</returns>
    public static PdfImportResult Failure(string errorMessage) => new()
    {
        IsSuccess = false, ErrorMessage = errorMessage
    };
}
