using Avalonia.Media.Imaging;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Models;

namespace CallaVia.Studio.Services;

/// <summary>
/// The dpi defaults of 200 for import and 96 for previews are separate, so a preview costs less
/// than an import.
/// </summary>
public interface IPdfImportService
{
    /// <summary>
    /// Imports a PDF file as slides (one PDF page = one slide).
    /// </summary>
    /// <param name="pdfFilePath">Path to the PDF file.</param>
    /// <param name="dpi">Resolution for rendering (default 200 DPI).</param>
    /// <param name="progress">Optional progress reporter (current page, total pages).</param>
    /// <returns>List of scenes, one per PDF page.</returns>
    Task<List<Scene>> ImportPdfAsSlidesAsync(
        string pdfFilePath,
        string tempResourcesPath,
        int dpi = 200,
        IProgress<(int current, int total)>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Imports a PDF file as editable elements (one element per text/image/path).
    /// </summary>
    /// <param name="pdfFilePath">Path to the PDF file.</param>
    /// <param name="tempResourcesPath">Path to temporary resources directory.</param>
    /// <param name="settings">PDF import settings.</param>
    /// <param name="progress">Optional progress reporter (current page, total pages).</param>
    /// <returns>List of scenes with editable elements.</returns>
    Task<List<Scene>> ImportPdfAsElementsAsync(
        string pdfFilePath,
        string tempResourcesPath,
        PdfImportSettings settings,
        IProgress<(int current, int total)>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates if a file is a valid PDF file.
    /// </summary>
    /// <param name="filePath">Path to the file to validate.</param>
    /// <returns>True if the file is a valid PDF, false otherwise.</returns>
    bool IsValidPdf(string filePath);

    /// <summary>
    /// Gets the page count of a PDF file without fully importing it.
    /// </summary>
    Task<int> GetPageCountAsync(string pdfFilePath);

    /// <summary>Renders a thumbnail of the first page.</summary>
    Task<Bitmap?> GetFirstPagePreviewAsync(string pdfFilePath, int dpi = 96);

    /// <summary>Renders a page thumbnail without materializing the whole document.</summary>
    Task<Bitmap?> GetPagePreviewAsync(
        string pdfFilePath,
        int page,
        int dpi = 96,
        CancellationToken cancellationToken = default);

    /// <summary>Imports only the requested inclusive page range.</summary>
    Task<List<Scene>> ImportPdfPagesAsSlidesAsync(
        string pdfFilePath,
        string resourcesPath,
        int firstPage,
        int lastPage,
        int dpi = 200,
        IProgress<(int current, int total)>? progress = null,
        long maximumResourceBytes = long.MaxValue,
        CancellationToken cancellationToken = default);
}
