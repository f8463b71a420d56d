using CallaVia.Studio.Services.DocumentImport;

namespace CallaVia.Studio.Services;

/// <summary>
/// resourcesPath is the directory that receives the imported resources.
/// </summary>
public interface IJpresImportService
{
    /// <summary>
    /// Imports a jpres file as slides, returning both slides and the embedded Speaker Notes document.
    /// </summary>
    Task<ImportedPresentation> ImportJpresAsSlidesAsync(string jpresFilePath, string resourcesPath);

    /// <summary>
    /// Validates if a file is a valid jpres file.
    /// </summary>
    /// <param name="filePath">Path to the file to validate.</param>
    /// <returns>True if the file is a valid jpres file, false otherwise.</returns>
    bool IsValidJpres(string filePath);
}
