/*
 * Runs a portable export from the UI. ExportAsync asks the format dialog for options, then asks
 * the file dialog for a target path, and hands the work to RunExportAsync, which supplies the
 * token and progress sink. ExportAtomicallyAsync calls the export delegate chosen at construction
 * against a hidden staging sibling and moves that file over the target only after success. The
 * warning count decides between a warning and an info notice. Failures other than caller
 * cancellation are logged and shown as an error. All constructors reduce narrower delegate shapes
 * to a single seven-argument delegate.
 */
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.DocumentImport;
using CallaVia.Studio.Services.Notifications;

namespace CallaVia.Studio.ViewModels.Managers;

/// <summary>
/// Переносимые варианты экспорта/обмена (в отличие от нативного .vls).
///
/// Выбор формата (.pdf/.pptx/.vlsp/.jpres) и ход экспорта — <see cref="IPresentationExportDialogService"/>,
/// путь сохранения — <see cref="IFileDialogService"/>.
/// </summary>
public sealed class PresentationExportManager
{
    /// <summary>
    /// PDF and vlsp give no warnings, so they return an empty outcome, while pptx and jpres pass on
    /// their own count and diagnostics. Only vlsp gets the storage context, and only PDF and pptx
    /// get compressImages.
    /// </summary>
    private static async Task<ExportOutcome> ExportCoreAsync(PresentationExportFormat format, CallaVia.Studio.Domain.Project.Project project,
        string outputPath, CancellationToken ct, IProgress<(int scene, int total)> progress, bool compressImages,
        ProjectStorageContext? storageContext)
    {
        switch (format)
        {
            case PresentationExportFormat.Pdf:
                await new PdfExportService().ExportAsync(project, outputPath, ct, progress, compressImages);
                return new ExportOutcome(0, []);
            case PresentationExportFormat.Pptx:
                // Task.Run moves the pptx work, including any synchronous part before its first
                // await, off the calling thread; the token given to Task.Run only stops a start
                // that was already cancelled.
                var pptx = await Task.Run(() => new PptxExportService().ExportWithDiagnosticsAsync(project, outputPath, ct, progress, compressImages), ct);
                return new ExportOutcome(pptx.WarningCount, pptx.Diagnostics);
            case PresentationExportFormat.Vlsp:
                await new VlspExportService().ExportNativeAsync(storageContext, project, outputPath, ct, progress);
                return new ExportOutcome(0, []);
            case PresentationExportFormat.Jpres:
                var jpres = await new JpresExportService().ExportAsync(project, outputPath, ct, progress);
                return new ExportOutcome(jpres.WarningCount, jpres.Diagnostics);
            default:
                throw new ArgumentOutOfRangeException(nameof(format), format, null);
        }
    }

    /// <summary>
    /// RunExportAsync only sees WarningCount; Diagnostics is read later through the captured
    /// outcome to build the warning text.
    /// </summary>
    private sealed record ExportOutcome(int WarningCount, IReadOnlyList<DocumentImportDiagnostic> Diagnostics);

    private sealed record ExportDescriptor(string Title, string Extension, string FilterName);

    private readonly IPresentationExportDialogService _formatDialog;
    private readonly INotificationService _notifications;
    private readonly IFileDialogService _fileDialog;
    /// <summary>
    /// Arguments in order: format, project, staging path, token, progress, image-compression flag,
    /// storage context.
    /// </summary>
    private readonly Func<PresentationExportFormat, CallaVia.Studio.Domain.Project.Project,
        string, CancellationToken, IProgress<(int scene, int total)>, bool, ProjectStorageContext?, Task<ExportOutcome>> _export;

    public PresentationExportManager(IPresentationExportDialogService formatDialog, IFileDialogService fileDialog, INotificationService notifications)
        : this(formatDialog, fileDialog, notifications, ExportCoreAsync)
    {
    }

    // Test seam keeps UI orchestration independent from FFmpeg/native media pipelines while the
    // production constructor above wires the real exporters.
    internal PresentationExportManager(IPresentationExportDialogService formatDialog,
        IFileDialogService fileDialog,
        INotificationService notifications,
        Func<PresentationExportFormat, CallaVia.Studio.Domain.Project.Project,
            string, CancellationToken, Task<int>> export)
        : this(formatDialog, fileDialog, notifications,
            new Func<PresentationExportFormat, CallaVia.Studio.Domain.Project.Project, string, CancellationToken, IProgress<(int scene, int total)>, Task<int>>(
                (format, project, path, token, _) => export(format, project, path, token)))
    {
        // The chained constructor only ever receives the wrapping lambda, which is never null, so
        // this check, run after chaining, is what rejects a null export.
        ArgumentNullException.ThrowIfNull(export);
    }

    /// <summary>
    /// Drops the compression flag and storage context, and reports the int result as the warning
    /// count with no diagnostics; the constructor above chains through here after also dropping
    /// progress.
    /// </summary>
    internal PresentationExportManager(IPresentationExportDialogService formatDialog,
        IFileDialogService fileDialog,
        INotificationService notifications,
        Func<PresentationExportFormat, CallaVia.Studio.Domain.Project.Project,
            string, CancellationToken, IProgress<(int scene, int total)>, Task<int>> export)
        : this(formatDialog, fileDialog, notifications,
            async (format, project, path, token, progress, _, _) =>
                new ExportOutcome(await export(format, project, path, token, progress), []))
    {
        ArgumentNullException.ThrowIfNull(export);
    }

    private PresentationExportManager(IPresentationExportDialogService formatDialog,
        IFileDialogService fileDialog,
        INotificationService notifications,
        Func<PresentationExportFormat, CallaVia.Studio.Domain.Project.Project,
            string, CancellationToken, IProgress<(int scene, int total)>, bool, ProjectStorageContext?, Task<ExportOutcome>> export)
    {
        _formatDialog = formatDialog ?? throw new ArgumentNullException(nameof(formatDialog));
        _fileDialog = fileDialog ?? throw new ArgumentNullException(nameof(fileDialog));
        _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
        _export = export ?? throw new ArgumentNullException(nameof(export));
    }

    public Task ExportAsync(CallaVia.Studio.Domain.Project.Project project, CancellationToken ct = default,
        string? presentationTitle = null)
        => ExportAsync(project, ct, presentationTitle, null);

    internal async Task ExportAsync(CallaVia.Studio.Domain.Project.Project project, CancellationToken ct,
        string? presentationTitle, ProjectStorageContext? storageContext)
    {
        ArgumentNullException.ThrowIfNull(project);
        var options = await _formatDialog.ShowOptionsDialogAsync();
        if (options?.Format is not { } format)
        {
            // Пользователь закрыл диалог без выбора формата экспорта — намеренное «не сейчас».
            return;
        }
        // Describe runs outside the try block, so an unknown format throws to the caller instead
        // of becoming an error notification.
        var fmt = Describe(format);
        // The suggested name is the presentation title, or the localized new-presentation label
        // when the title is blank, plus the extension; for example, title "Talk" with pptx gives
        // "Talk.pptx".
        var outputPath = await _fileDialog.ShowSaveDialogAsync(fmt.Title, fmt.Extension,
                [(fmt.FilterName, fmt.Extension), ("Все файлы", "*")],
                (string.IsNullOrWhiteSpace(presentationTitle)
                    ? Localize("ProjectTabs_NewPresentation")
                    : presentationTitle) + "." + fmt.Extension);
        // A null or empty path means the save dialog was dismissed, and nothing is written.
        if (string.IsNullOrEmpty(outputPath)) return;

        try
        {
            // Set inside the callback because RunExportAsync returns only the int count; the
            // diagnostics are read from this captured value afterwards.
            ExportOutcome? outcome = null;
            var exportedWarnings = await _formatDialog.RunExportAsync(
                async (token, progress) =>
                {
                    outcome = await ExportAtomicallyAsync(
                        format, project, outputPath, token, progress, options.CompressImages, storageContext);
                    return outcome.WarningCount;
                },
                ct);
            if (exportedWarnings is not { } warningCount) return; // cancelled before commit
            var file = Path.GetFileName(outputPath);
            // The message shows the count, then at most the first five diagnostic messages, one
            // per line; 8 warnings with 8 diagnostics shows "8" and five messages.
            if (warningCount > 0)
            {
                _notifications.ShowWarning("Экспорт завершён с предупреждениями",
                    $"{file}: предупреждений — {warningCount}.{(outcome?.Diagnostics is { Count: > 0 } diagnostics ? "\n" + string.Join("\n", diagnostics.Take(5).Select(static item => item.Message)) : string.Empty)}");
            }
            else
            {
                _notifications.ShowInfo("Экспорт завершён", "Презентация сохранена: " + file);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Юзер отменил; оборванный файл удалён.
        }
        catch (Exception exception)
        {
            // An OperationCanceledException while ct itself is not cancelled also lands here and
            // is reported as an error; by this point the staging file has already been deleted if
            // it could be.
            DiagnosticsLogger.Error("DocumentImport", $"Экспорт {fmt.Extension} не удался: {exception.Message}");
            _notifications.ShowError("Экспорт в ." + fmt.Extension + " не удался", exception.Message);
        }
    }

    /// <summary>Every native exporter receives a private sibling path.  Only full success atomically
    /// replaces the user-selected target, so a pre-existing file survives cancel/failure/dialog close and
    /// no intermediate reader ever enumerates the canonical target before it is complete.
    /// Temp → native export → move-atomic.</summary>
    private async Task<ExportOutcome> ExportAtomicallyAsync(
        PresentationExportFormat format, CallaVia.Studio.Domain.Project.Project project, string outputPath,
        CancellationToken ct, IProgress<(int scene, int total)> progress,
        bool compressImages, ProjectStorageContext? storageContext)
    {
        // Using the full path means GetDirectoryName gives the target's folder even for a relative
        // path, so staging and target share a directory and the move stays on one volume.
        var target = Path.GetFullPath(outputPath);
        // For a target report.pdf this gives .callavia-export- followed by 32 hex digits and .pdf;
        // the random part keeps concurrent exports to one folder apart.
        var staging = Path.Combine(Path.GetDirectoryName(target)!,
            $".callavia-export-{Guid.NewGuid():N}{Path.GetExtension(target)}");
        try
        {
            // Checking both before and after the export means a cancel that arrives while the
            // exporter is finishing still stops the target from being replaced.
            ct.ThrowIfCancellationRequested();
            progress.Report((0, project.Scenes.Count)); // Честная шкала: до первой сцены — [0/N], не «бесконечный».
            var outcome = await _export(format, project, staging, ct, progress, compressImages, storageContext);
            ct.ThrowIfCancellationRequested();
            // overwrite: true replaces an existing file; until this line the target is untouched.
            File.Move(staging, target, overwrite: true);
            return outcome;
        }
        catch
        {
            // Any failure, including cancellation or a failed move, removes the staging file and
            // then rethrows the original exception with its stack trace intact.
            try
            {
                if (File.Exists(staging)) File.Delete(staging);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
                // Best-effort cleanup of the random hidden sibling; the partial file is never exposed as the
                // user-selected target, so a locked sibling cannot corrupt the successful export path.
                DiagnosticsLogger.Error("DocumentExport", cleanup);
            }
            throw;
        }
    }

    /// <summary>
    /// The extension has no leading dot and drives both the save filter and the suggested file
    /// name; the title is the same for every format.
    /// </summary>
    private static ExportDescriptor Describe(PresentationExportFormat format)
    {
        var title = Localize("ExportDialogTitle");
        return format switch
        {
            PresentationExportFormat.Pdf => new ExportDescriptor(title, "pdf", "PDF (.pdf)"),
            PresentationExportFormat.Pptx => new ExportDescriptor(title, "pptx", "PowerPoint (.pptx)"),
            PresentationExportFormat.Vlsp => new ExportDescriptor(title, "vlsp", ".vlsp"),
            PresentationExportFormat.Jpres => new ExportDescriptor(title, "jpres", ".jpres"),
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, null)
        };
    }

    /// <summary>
    /// Looks the key up on every call rather than caching it.
    /// </summary>
    private static string Localize(string key) => LocalizationManager.Instance.Get(key);
}
