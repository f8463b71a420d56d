using Avalonia.Media.Imaging;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Models;

namespace CallaVia.Studio.Services;

/// <summary>
/// The element import takes PdfImportSettings, the same settings type the PDF importer uses.
/// </summary>
public interface IPptxImportService
{
    /// <summary>
    /// Asynchronously imports a PPTX file as slides. Each slide becomes one scene.
    /// </summary>
    /// <param name="pptxFilePath">The file path of the PPTX presentation to import.</param>
    /// <param name="tempResourcesPath">Directory path for temporary resources used during import.</param>
    /// <param name="dpi">The DPI (dots per inch) to use when rendering slides.</param>
    /// <param name="progress">Optional progress reporter for tracking import progress.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task representing the asynchronous import operation, containing a list of imported scenes.</returns>
    Task<List<Scene>> ImportPptxAsSlidesAsync(
        string pptxFilePath,
        string tempResourcesPath,
        int dpi = 200,
        IProgress<(int current, int total)>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronously imports a PPTX file as editable elements. Each shape becomes an individual element.
    /// </summary>
    /// <param name="pptxFilePath">The file path of the PPTX presentation to import.</param>
    /// <param name="tempResourcesPath">Directory path for temporary resources used during import.</param>
    /// <param name="settings">Settings controlling which import modes are enabled.</param>
    /// <param name="progress">Optional progress reporter for tracking import progress.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task representing the asynchronous import operation, containing a list of imported scenes with editable elements.</returns>
    Task<List<Scene>> ImportPptxAsElementsAsync(
        string pptxFilePath,
        string tempResourcesPath,
        PdfImportSettings settings,
        IProgress<(int current, int total)>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Determines whether the specified file is a valid PPTX presentation.
    /// </summary>
    /// <param name="filePath">The file path to validate.</param>
    /// <returns>True if the file is a valid PPTX presentation; otherwise false.</returns>
    bool IsValidPptx(string filePath);

    /// <summary>
    /// Gets the number of slides in a PPTX file without fully importing it.
    /// </summary>
    /// <param name="pptxFilePath">The file path of the PPTX presentation.</param>
    /// <returns>A task containing the number of slides in the PPTX file.</returns>
    Task<int> GetSlideCountAsync(string pptxFilePath);

    /// <summary>Renders a thumbnail of the first slide.</summary>
    Task<Bitmap?> GetFirstSlidePreviewAsync(string pptxFilePath, int dpi = 96);

    /// <summary>Renders one zero-based slide without materializing the deck.</summary>
    Task<Bitmap?> GetSlidePreviewAsync(
        string pptxFilePath,
        int slide,
        int dpi = 96,
        CancellationToken cancellationToken = default);

    /// <summary>Indicates whether PPTX import is available in the current runtime.</summary>
    bool IsImportAvailable();
}
