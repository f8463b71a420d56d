/*
 * Two pieces share this file. ProjectArchiveWriteCondition moves a staged file onto its target
 * while holding a named mutex derived from the target's full path. When a condition is given, it
 * first checks that the destination still has the expected SHA-256, then records the hash of what
 * it installed. ProjectFileService hands PDF, PPTX and JPRES imports to the injected services. For
 * editable scenes it then fits each scene to the target canvas on a thread-pool task, checking
 * cancellation per scene. Its preview methods log failures and return null instead of throwing.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CallaVia.Studio.Models;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.DocumentImport;

namespace CallaVia.Studio.Services;

/// <summary>
/// Carries the conditions for Install: whether to overwrite, and the destination hash the caller
/// last saw. After a successful install, InstalledSha256 holds the lowercase hex hash of the
/// content that was moved into place.
/// </summary>
internal sealed class ProjectArchiveWriteCondition
{
    /// <summary>
    /// WaitOne blocks in 50 ms slices, so a cancellation request is noticed within about one
    /// interval instead of waiting indefinitely for the lock.
    /// </summary>
    private static readonly TimeSpan MutexCancellationPollInterval = TimeSpan.FromMilliseconds(50);

    public ProjectArchiveWriteCondition(bool overwrite, string expectedSha256)
    {
        Overwrite = overwrite;
        ExpectedSha256 = expectedSha256;
    }

    public bool Overwrite { get; }
    public string ExpectedSha256 { get; }
    public string InstalledSha256 { get; private set; }
    public long SavedContentVersion { get; internal set; }

    internal static void Install(
        string stagingPath,
        string targetPath,
        ProjectArchiveWriteCondition condition,
        CancellationToken cancellationToken)
    {
        string fullTargetPath = Path.GetFullPath(targetPath);
        // The name is built from the full path, so relative and absolute spellings of the same
        // target contend for one lock. Because the mutex is named, other processes opening the
        // same name wait on it too.
        using var mutex = new Mutex(initiallyOwned: false, GetMutexName(fullTargetPath));
        bool owned = false;
        try
        {
            try
            {
                // The token is checked before every wait slice, so a request that is already
                // cancelled throws before the lock is ever taken.
                do
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                while (!mutex.WaitOne(MutexCancellationPollInterval));
                owned = true;
            }
            catch (AbandonedMutexException)
            {
                owned = true;
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The staged file is hashed while the lock is held and before the move, because after
            // the move the staging path no longer exists.
            string installedSha256 = condition == null ? null : Hash(stagingPath);
            // With a condition that overwrites, the destination must exist and its hash must equal
            // ExpectedSha256, compared case-insensitively. If another writer replaced the file, or
            // it was deleted, the install fails. When Overwrite is false no hash check runs, and
            // File.Move itself refuses an existing target.
            if (condition != null
                && condition.Overwrite
                && (!File.Exists(fullTargetPath) || !string.Equals(Hash(fullTargetPath), condition.ExpectedSha256, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("FILE_CONFLICT: destination SHA-256 changed or the destination is missing.");

            cancellationToken.ThrowIfCancellationRequested();
            // Without a condition the move always overwrites; with one, it follows
            // condition.Overwrite.
            File.Move(stagingPath, fullTargetPath, condition?.Overwrite ?? true);
            if (condition != null)
                condition.InstalledSha256 = installedSha256;
        }
        finally
        {
            // ReleaseMutex throws on a thread that does not own the mutex, so it is released only
            // when the wait succeeded or the mutex was abandoned.
            if (owned)
                mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Windows paths are case-insensitive, so they are uppercased there; "C:\a\B.cv" and
    /// "c:\A\b.cv" then map to one name. Hashing yields a fixed 64-character hex suffix with no
    /// path separators in it.
    /// </summary>
    internal static string GetMutexName(string targetPath)
    {
        string fullPath = Path.GetFullPath(targetPath);
        string normalized = OperatingSystem.IsWindows() ? fullPath.ToUpperInvariant() : fullPath;
        return "CallaVia.NativeSave." + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized)));
    }

    /// <summary>
    /// FileShare.Read lets other readers open the file during hashing but keeps writers out. Output
    /// is lowercase hex.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }
}

/// <summary>
/// Facade around the document import services that turns PDF, PPTX and JPRES documents into
/// <see cref="Scene"/> lists or an <see cref="ImportedPresentation"/>.
/// </summary>
public sealed class ProjectFileService : IProjectImportService
{
    private readonly IPdfImportService _pdfImportService;
    private readonly IPptxImportService _pptxImportService;
    private readonly IJpresImportService _jpresImportService;

    public ProjectFileService(
        IPdfImportService pdfImportService,
        IPptxImportService pptxImportService,
        IJpresImportService jpresImportService)
    {
        _pdfImportService = pdfImportService ?? throw new ArgumentNullException(nameof(pdfImportService));
        _pptxImportService = pptxImportService ?? throw new ArgumentNullException(nameof(pptxImportService));
        _jpresImportService = jpresImportService ?? throw new ArgumentNullException(nameof(jpresImportService));
    }

    public IPdfImportService PdfImportService => _pdfImportService;
    public IPptxImportService PptxImportService => _pptxImportService;

    public async Task<List<Scene>> ImportPdfAsSlidesAsync(
        string pdfFilePath,
        string resourcesPath,
        PdfImportSettings settings,
        IProgress<(int current, int total)> progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // In EditableObjects mode the service imports at settings.Dpi and the scenes are then
        // fitted here. In PageImages mode the full settings go to the service, which places the
        // page images itself.
        switch (settings.ImportMode)
        {
            case PdfImportMode.EditableObjects:
                var slides = await _pdfImportService.ImportPdfAsSlidesAsync(
                    pdfFilePath, resourcesPath, settings.Dpi, progress, cancellationToken);
                // Every imported page is fitted to the target canvas with the configured stretch, position and container size.
                await Task.Run(() =>
                {
                    // Fitting mutates each scene in place on a worker thread. A cancellation
                    // between scenes leaves the earlier scenes fitted and the rest untouched.
                    foreach (Scene scene in slides)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        PdfSceneLayout.FitToCanvas(
                            scene, settings.TargetCanvasSize,
                            settings.StretchMode == Stretch.UniformToFill, settings.Position,
                            settings.ContainerSizePercent);
                    }
                }, cancellationToken);
                return slides;
            case PdfImportMode.PageImages:
                return await _pdfImportService.ImportPdfAsElementsAsync(
                    pdfFilePath, resourcesPath, settings, progress, cancellationToken);
            default:
                throw new ArgumentOutOfRangeException(nameof(settings), settings.ImportMode, "Неизвестный режим импорта PDF.");
        }
    }

    public bool CanImportPdf(string filePath)
    {
        // The file must exist before the service is asked to validate it. An empty or null path
        // returns false without touching the disk.
        return !string.IsNullOrEmpty(filePath)
               && File.Exists(filePath)
               && _pdfImportService.IsValidPdf(filePath);
    }

    public async Task<Bitmap> GetPdfPreviewAsync(string pdfFilePath)
    {
        try
        {
            // Validation runs inside the try, so an exception thrown by IsValidPdf is logged and
            // turned into null just like a render failure.
            if (!_pdfImportService.IsValidPdf(pdfFilePath))
            {
                return null;
            }

            // Previews render at 96 dpi. Any failure, including an invalid file, yields null
            // rather than an exception.
            return await _pdfImportService.GetFirstPagePreviewAsync(pdfFilePath, dpi: 96);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Warn(nameof(ProjectFileService), "PDF preview failed: " + ex.Message);
            return null;
        }
    }

    /// <inheritdoc cref="ImportPptxAsSlidesAsync(string, string, PdfImportSettings, IProgress{(int, int)}, CancellationToken)"/>
    public Task<List<Scene>> ImportPptxAsSlidesAsync(
        string pptxFilePath,
        string resourcesPath,
        IProgress<(int current, int total)> progress = null,
        CancellationToken cancellationToken = default)
    {
        // A freshly constructed settings object is used, so mode, stretch and placement take their
        // defaults from PdfImportSettings.
        return ImportPptxAsSlidesAsync(pptxFilePath, resourcesPath, new PdfImportSettings(),
            progress, cancellationToken);
    }

    /// <summary>
    /// Imports a PPTX with the configured mode and layout. Editable objects mode imports the slides as editable scenes;
    /// page image mode renders each slide as an image element.
    /// </summary>
    public async Task<List<Scene>> ImportPptxAsSlidesAsync(
        string pptxFilePath,
        string resourcesPath,
        PdfImportSettings settings,
        IProgress<(int current, int total)> progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.GetContainerBounds(settings.TargetCanvasSize);
        // Only Uniform and UniformToFill are accepted. Fill or None throws before any import work
        // begins.
        if (settings.StretchMode is not (Stretch.Uniform or Stretch.UniformToFill)) throw new ArgumentOutOfRangeException(nameof(settings));

        // The switch picks which import task to await. An unknown mode throws before anything is
        // started.
        var slides = await (settings.ImportMode switch
        {
            PdfImportMode.EditableObjects => _pptxImportService.ImportPptxAsSlidesAsync(
                pptxFilePath, resourcesPath, settings.Dpi, progress, cancellationToken),
            PdfImportMode.PageImages => _pptxImportService.ImportPptxAsElementsAsync(
                pptxFilePath, resourcesPath, settings, progress, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(settings), settings.ImportMode, "Unknown PPTX import mode.")
        });
        // Non-default placement of editable objects applies after import, either to the source canvas
        // or to an explicit percentage-sized bounded container.
        if (settings.ImportMode == PdfImportMode.EditableObjects
            && (settings.Position != PdfPagePosition.Center
                || settings.ContainerSizePercent.HasValue
                || settings.StretchMode == Stretch.UniformToFill))
        {
            await Task.Run(() =>
            {
                foreach (Scene scene in slides)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PdfSceneLayout.FitToCanvas(
                        scene, settings.TargetCanvasSize, settings.StretchMode == Stretch.UniformToFill,
                        settings.Position, settings.ContainerSizePercent);
                }
            }, cancellationToken);
        }
        return slides;
    }

    public async Task<ImportedPresentation> ImportJpresAsSlidesAsync(string jpresFilePath, string resourcesPath)
    {
        // JPRES import takes no settings, progress or cancellation and is passed straight through.
        return await _jpresImportService.ImportJpresAsSlidesAsync(jpresFilePath, resourcesPath);
    }

    public bool CanImportJpres(string filePath)
    {
        // Unlike the PDF and PPTX checks there is no File.Exists test here, so the result rests
        // entirely on IsValidJpres.
        return !string.IsNullOrEmpty(filePath) && _jpresImportService.IsValidJpres(filePath);
    }

    public bool CanImportPptx(string filePath)
    {
        // A structurally valid PPTX is still rejected when the service reports that import is
        // unavailable.
        return !string.IsNullOrEmpty(filePath)
               && File.Exists(filePath)
               && _pptxImportService.IsValidPptx(filePath)
               && _pptxImportService.IsImportAvailable();
    }

    public async Task<Bitmap> GetPptxPreviewAsync(string pptxFilePath)
    {
        try
        {
            if (!_pptxImportService.IsValidPptx(pptxFilePath))
            {
                return null;
            }

            // Like the PDF preview, this renders at 96 dpi, and an invalid file or any exception
            // yields null.
            return await _pptxImportService.GetFirstSlidePreviewAsync(pptxFilePath, dpi: 96);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Warn(nameof(ProjectFileService), "PPTX preview failed: " + ex.Message);
            return null;
        }
    }
}
