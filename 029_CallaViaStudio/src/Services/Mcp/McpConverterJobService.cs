/*
 * Runs two MCP application jobs, converter_import and converter_export, over the presentation
 * workspace. Each job parses its JSON parameters strictly and validates them. It then works inside
 * a document job on the captured document and stages files in a scratch storage context owned by a
 * McpConverterJobResources. Only after the last cancellation and document checks does it publish,
 * either into the current document, as a newly registered document, or as an exported file.
 * WithResourcesAsync wraps both jobs so that owned resources are disposed after the work, whether
 * it succeeds or fails.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services.DocumentImport;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.Services.Mcp;

internal sealed class McpConverterJobService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; unknown JSON members make
    /// deserialization throw, and nesting deeper than 8 is rejected.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8
    };
    private readonly PresentationWorkspace _workspace;
    private readonly IProjectArchiveOperations _archives;
    private readonly IProjectImportService _imports;
    private readonly SlideClipboardService _clipboard;

    public McpConverterJobService(
        PresentationWorkspace workspace,
        IProjectArchiveOperations archives,
        IProjectImportService imports,
        SlideClipboardService clipboard)
    {
        _workspace = workspace;
        _archives = archives;
        _imports = imports;
        _clipboard = clipboard;
    }

    internal IEnumerable<McpApplicationJobHandler> CreateHandlers()
    {
        yield return new McpApplicationJobHandler("converter_import", true, ImportAsync);
        yield return new McpApplicationJobHandler("converter_export", true, ExportAsync);
    }

    /// <summary>
    /// Works in two phases. The first runs inside the source document's job: it snapshots and
    /// converts the input, trims and prepares the slides, and then either publishes into the
    /// current document or builds a fresh project. The second runs only for a fresh project,
    /// registering it as a new document.
    /// </summary>
    private Task<object> ImportAsync(
        McpApplicationJobContext context, string parameters, CancellationToken cancellationToken) =>
        WithResourcesAsync(async resources =>
        {
            McpConverterImportOptions options = JsonSerializer.Deserialize<McpConverterImportOptions>(parameters, Options)
                ?? throw new ArgumentException("Import options are required.");
            ValidateImport(options);
            // From here on, only the returned path is used, never the raw option.
            string input = McpConverterJobResources.ValidatePath(options.InputPath, options.Format);
            PresentationDocumentSession sourceDocument = context.Document
                ?? throw new InvalidOperationException("A captured document is required.");
            PreparedConversion prepared = await context.InvokeTaskAsync<PreparedConversion>(
                () => _workspace.RunDocumentJobAsync(sourceDocument, context.ValidateDocument, async token =>
                {
                    // Rejects inputs under any open document's storage root before anything is
                    // copied.
                    EnsureOutsideManagedStorage(input);
                    ProjectStorageContext scratch = resources.OwnStorage(
                        _archives.CreateStorageContext(Guid.NewGuid()));
                    RecordingDirectoryAuthority scratchAuthority = resources.OwnDisposable(
                        RecordingDirectoryAuthority.Acquire(scratch.ResourceBasePath, false));
                    string snapshotPath = Path.Combine(scratch.ResourceBasePath, "input." + options.Format);
                    // Task.Run gets CancellationToken.None so that the work item always starts;
                    // cancellation is observed through token inside the copy. The returned hash
                    // identifies the input in the result.
                    string hash = await Task.Run(
                        () => McpConverterJobResources.CopyInputAsync(input, snapshotPath, token),
                        CancellationToken.None);
                    // Holds a read handle on the snapshot for the rest of the job; it is released
                    // when resources are disposed.
                    resources.OwnDisposable(scratchAuthority.OpenRead(Path.GetFileName(snapshotPath)));
                    // Mode "editable" maps to Editable and, after validation, only "images"
                    // reaches AsImages. The canvas follows the current scene's size, or 1920x1080
                    // when there is no current scene.
                    PdfImportSettings settings = new()
                    {
                        FirstPage = options.FirstPage,
                        LastPage = options.LastPage,
                        Dpi = options.Dpi,
                        ImportMode = options.Mode == "editable"
                            ? PdfImportMode.Editable : PdfImportMode.AsImages,
                        TargetCanvasSize = sourceDocument.Project.CurrentScene?.Metadata.Size
                            ?? new Domain.Size2D(1920d, 1080d)
                    };
                    ImportConversion converted = await Task.Run(() => ConvertAsync(
                        options.Format, snapshotPath, scratch.ResourceBasePath, settings,
                        context.Progress, token), CancellationToken.None);
                    // The conversion can be long, so cancellation and document validity are
                    // rechecked before any target storage is touched.
                    token.ThrowIfCancellationRequested();
                    context.ValidateDocument();
                    List<Domain.Project.Scene> scenes = converted.Scenes;
                    // Editable PPTX output is trimmed here, while the other paths receive the
                    // range through settings. FirstPage 3 with LastPage 5 skips 2 and takes 3,
                    // giving slides 3 to 5. A null LastPage takes int.MaxValue - 3 + 1 items,
                    // which cannot overflow because FirstPage is at least 1.
                    if (options.Format == "pptx" && options.Mode == "editable")
                        scenes = [.. scenes.Skip(options.FirstPage - 1)
                            .Take((options.LastPage ?? int.MaxValue) - options.FirstPage + 1)];
                    if (scenes.Count == 0) throw new InvalidDataException(
                        "The converter produced no slides for the requested range.");
                    if (scenes.Count > 10_000) throw new InvalidDataException(
                        "The converter slide budget is 10000.");
                    // "current" reuses the document's own storage, which resources do not own.
                    // "new" creates storage that resources own until it is transferred in the
                    // second phase.
                    ProjectStorageContext storage = options.Destination == "current"
                        ? sourceDocument.StorageContext
                        : resources.OwnStorage(_archives.CreateStorageContext(Guid.NewGuid()));
                    // Moves the converted content from scratch into the target storage. The import
                    // is owned by resources, so it is disposed with them.
                    SlideClipboardService.PreparedImport imported = resources.Own(
                        _clipboard.BeginImport(scratch, storage));
                    await imported.PrepareAsync(scenes, token);
                    token.ThrowIfCancellationRequested();
                    context.ValidateDocument();
                    // Only JPRES conversion supplies teleprompter text. For PDF and PPTX it is
                    // derived from the prepared scenes.
                    string teleprompter = converted.TeleprompterText
                        ?? Domain.Serialization.ProjectTeleprompterConverter
                            .ConvertLegacyScenes(imported.Scenes);
                    // The committed result is recorded by the callback at the end of
                    // PublishImport. The returned PreparedConversion therefore has a null Storage,
                    // which skips the second phase.
                    if (options.Destination == "current")
                    {
                        PublishImport(context, sourceDocument, imported, options.Placement,
                            teleprompter, token, () => context.RecordCommitted(
                                ImportResult(context, sourceDocument, options, hash,
                                    imported.Scenes.Count, converted.WarningCount)));
                        // CommittedResult is set because PublishImport invokes committed() as its
                        // final step, after the history commit.
                        return new PreparedConversion(context.CommittedResult!.Value, null, null);
                    }
                    // The fresh project is titled after the input file name without extension, and
                    // its current slide is the first imported scene. imported.Commit serves as the
                    // batch's commit action.
                    Domain.Project.Project fresh = _archives.CreateNew(storage);
                    fresh.Title = Path.GetFileNameWithoutExtension(input);
                    Domain.Project.Project.ReplaceSlidesBatch([new(fresh, imported.Scenes,
                        imported.Scenes[0].Metadata.Id, TeleprompterText: teleprompter)],
                        imported.Commit);
                    // This partial result is wrapped, together with the new document's details, in
                    // the second phase.
                    return new PreparedConversion(new
                    {
                        input = hash,
                        scenesImported = imported.Scenes.Count,
                        warnings = converted.WarningCount
                    }, storage, fresh);
                }, cancellationToken), cancellationToken).ConfigureAwait(false);
            // A non-null Storage marks the new-document path.
            object result = prepared.Storage is null ? prepared.Result!
                : await context.InvokeTaskAsync<object>(async () =>
                {
                    // The callback rechecks cancellation and the captured document while
                    // registration is in progress.
                    PresentationDocumentSession created = await _workspace.RegisterConvertedDocumentAsync(
                        prepared.Storage,
                        prepared.Project!,
                        prepared.Project!.Title,
                        () =>
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            context.ValidateDocument();
                        }, cancellationToken);
                    // Moves the storage out of resources once the new document holds it. A failure
                    // before this line leaves the storage with resources for disposal.
                    resources.Transfer(prepared.Storage);
                    object value = new
                    {
                        format = options.Format,
                        destination = options.Destination,
                        document = context.CaptureWorkspace().Documents.Single(
                            document => document.SessionId == created.SessionId),
                        result = prepared.Result
                    };
                    context.RecordCommitted(value);
                    return value;
                }, cancellationToken).ConfigureAwait(false);
            return result;
        });

    /// <summary>
    /// Exports an immutable snapshot of the document to a scratch staging file. It then copies the
    /// file to the output with a bounded copy and hashes it. Publication happens only if the staged
    /// file kept a single link and did not change while being copied and hashed.
    /// </summary>
    private Task<object> ExportAsync(
        McpApplicationJobContext context, string parameters, CancellationToken cancellationToken)
    {
        return WithResourcesAsync(resources => context.InvokeTaskAsync(() => _workspace.RunDocumentJobAsync(
            context.Document ?? throw new InvalidOperationException("A captured document is required."),
            context.ValidateDocument,
            async token =>
            {
                McpConverterExportOptions options = JsonSerializer
                    .Deserialize<McpConverterExportOptions>(parameters, Options)
                    ?? throw new ArgumentException("Export options are required.");
                ValidateFormat(options.Format);
                // compressImages applies only to PPTX and PDF export.
                if (options.Format == "jpres" && options.CompressImages)
                    throw new ArgumentException("JPRES has no compressImages option.");
                string outputPath = McpConverterJobResources.ValidatePath(options.OutputPath, options.Format);
                PresentationDocumentSession document = context.Document!;
                EnsureOutsideManagedStorage(outputPath);
                // The archive service must also implement the snapshot factory; otherwise the
                // export cannot proceed.
                if (_archives is not IProjectRollbackSnapshotFactory snapshotFactory)
                    throw new NotSupportedException("Native immutable project snapshots are required.");
                Domain.Project.Project snapshot = snapshotFactory.CreateRollbackSnapshot(document.Project);
                // These project-level settings are assigned from the live project onto the
                // snapshot, so the export sees their current values.
                snapshot.BackgroundOpacity = document.Project.BackgroundOpacity;
                snapshot.TransitionType = document.Project.TransitionType;
                snapshot.TransitionDurationMs = document.Project.TransitionDurationMs;
                snapshot.TransitionEasing = document.Project.TransitionEasing;
                snapshot.TransitionDirection = document.Project.TransitionDirection;
                ProjectStorageContext scratch = resources.OwnStorage(
                    _archives.CreateStorageContext(Guid.NewGuid()));
                RecordingDirectoryAuthority scratchAuthority = resources.OwnDisposable(
                    RecordingDirectoryAuthority.Acquire(scratch.ResourceBasePath, false));
                // Holds the output directory for the job's lifetime, alongside the scratch
                // directory.
                resources.OwnDisposable(
                    RecordingDirectoryAuthority.Acquire(Path.GetDirectoryName(outputPath), false));
                // Output is written through this object's Stream, and Publish is called only after
                // every check below passes.
                McpConverterOutput output = resources.OwnDisposable(new McpConverterOutput(outputPath));
                string staging = Path.Combine(scratch.ResourceBasePath, "output." + options.Format);
                // Warnings are null for PDF, whose exporter reports none.
                int? warnings = await Task.Run(() => ExportNativeAsync(
                    snapshot, staging, options, context.Progress, token), CancellationToken.None);
                token.ThrowIfCancellationRequested();
                FileStream staged = resources.OwnDisposable(scratchAuthority.OpenRead(Path.GetFileName(staging)));
                // Records the identity, length and link count of the opened staged file. More than
                // one link means another name refers to the same file.
                RetainedFileSnapshot before = RecordingDirectoryAuthority.ReadOpenedFileSnapshot(staged.SafeFileHandle);
                if (before.Links != 1) throw new IOException("The converter artifact identity is not exclusive.");
                // Copies no more than the recorded length.
                await McpConverterJobResources.CopyBoundedAsync(staged, output.Stream, before.Length, token);
                // Rewinds the stream because the copy consumed it, so the hash covers the bytes
                // read from the same handle.
                staged.Position = 0;
                string hash = Convert.ToHexString(await SHA256.HashDataAsync(staged, token));
                // If the snapshot differs after copying and hashing, the copied bytes may not
                // match the hash, so publication stops.
                if (before != RecordingDirectoryAuthority.ReadOpenedFileSnapshot(staged.SafeFileHandle))
                    throw new IOException("The converter artifact changed before publication.");
                token.ThrowIfCancellationRequested();
                context.ValidateDocument();
                // Publish follows the last cancellation and document checks, so a failure before
                // this point never publishes the output.
                output.Publish();
                object value = new
                {
                    format = options.Format,
                    output = outputPath,
                    sha256 = hash,
                    bytes = before.Length,
                    warnings,
                    documentToken = context.Request.DocumentToken,
                    expectedRevision = context.Request.ExpectedRevision,
                    slides = snapshot.Scenes.Count
                };
                context.RecordCommitted(value);
                return value;
            }, cancellationToken), cancellationToken));
    }

    /// <summary>
    /// Captures any failure of the operation and then disposes resources regardless. If disposal
    /// throws, a cleanup exception is raised that carries the resources and either the cleanup
    /// error alone or an AggregateException of both errors. Otherwise the original failure is
    /// rethrown with its stack trace preserved, or the result is returned.
    /// </summary>
    internal static async Task<object> WithResourcesAsync(
        Func<McpConverterJobResources, Task<object>> operation)
    {
        McpConverterJobResources resources = new();
        Exception? failure = null;
        object? result = null;
        try { result = await operation(resources).ConfigureAwait(false); }
        catch (Exception exception) { failure = exception; }
        try { await resources.DisposeAsync().ConfigureAwait(false); }
        catch (Exception cleanup)
        {
            throw new McpApplicationJobCleanupException(
                failure is null ? cleanup : new AggregateException(failure, cleanup), resources);
        }
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        return result!;
    }
    /// <summary>
    /// JPRES ignores settings and progress, and the token is checked only before and after that
    /// import. PDF and PPTX pass settings, progress and token through, but report no teleprompter
    /// text or warning count.
    /// </summary>
    private async Task<ImportConversion> ConvertAsync(
        string format, string path, string resourcePath, PdfImportSettings settings,
        IProgress<(int current, int total)> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (format == "jpres")
        {
            ImportedPresentation imported = await _imports.ImportJpresAsSlidesAsync(path, resourcePath)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return new(imported.Scenes, imported.TeleprompterText, imported.WarningCount);
        }
        List<Domain.Project.Scene> scenes = format == "pdf"
            ? await _imports.ImportPdfAsSlidesAsync(path, resourcePath, settings, progress, token)
                .ConfigureAwait(false)
            : await _imports.ImportPptxAsSlidesAsync(path, resourcePath, settings, progress, token)
                .ConfigureAwait(false);
        return new(scenes, null, null);
    }

    /// <summary>
    /// The default branch handles PDF, since callers validate the format before this is reached.
    /// PDF returns null because it reports no warning count.
    /// </summary>
    private static async Task<int?> ExportNativeAsync(
        Domain.Project.Project snapshot, string path, McpConverterExportOptions options,
        IProgress<(int current, int total)> progress, CancellationToken token)
    {
        switch (options.Format)
        {
            case "pptx":
                DocumentExportResult exported = await new PptxExportService()
                    .ExportWithDiagnosticsAsync(snapshot, path, token, progress, options.CompressImages)
                    .ConfigureAwait(false);
                return exported.WarningCount;
            case "jpres":
                JpresExportResult jpres = await new JpresExportService()
                    .ExportAsync(snapshot, path, token, progress).ConfigureAwait(false);
                return jpres.WarningCount;
            default:
                await new PdfExportService().ExportAsync(snapshot, path, token, progress, options.CompressImages)
                    .ConfigureAwait(false);
                return null;
        }
    }

    private sealed record ImportConversion(
        List<Domain.Project.Scene> Scenes, string? TeleprompterText, int? WarningCount);
    /// <summary>
    /// Storage and Project are set only for the new-document destination. Result is set in both
    /// cases.
    /// </summary>
    private sealed record PreparedConversion(
        object? Result, ProjectStorageContext? Storage, Domain.Project.Project? Project);
    /// <summary>
    /// The revision is read when this method is called, which happens after publication, so it
    /// reflects the content version that includes the inserted slides.
    /// </summary>
    private static object ImportResult(
        McpApplicationJobContext context, PresentationDocumentSession document,
        McpConverterImportOptions options, string hash, int count, int? warnings) => new
        {
            format = options.Format,
            destination = options.Destination,
            input = hash,
            scenesImported = count,
            documentToken = context.Request.DocumentToken,
            revision = document.Project.ContentVersion,
            warnings
        };

    /// <summary>
    /// Flushes pending undo recording and resolves the insertion point. It builds the before and
    /// after slide lists and merged teleprompter text, then prepares a history entry. It swaps
    /// slides through a batch whose commit action revalidates and commits the import resources.
    /// Finally it completes the command, commits the history and calls committed.
    /// </summary>
    private static void PublishImport(
        McpApplicationJobContext context,
        PresentationDocumentSession document,
        SlideClipboardService.PreparedImport resources,
        string placement,
        string text,
        CancellationToken token,
        Action committed)
    {
        document.UndoServices.Recorder.Flush();
        context.ValidateDocument();
        Domain.Project.Project project = document.Project;
        // "afterCurrent" falls to the default arm.
        SlideInsertPosition position = placement switch
        {
            "beginning" => SlideInsertPosition.Beginning,
            "end" => SlideInsertPosition.End,
            _ => SlideInsertPosition.AfterCurrentSlide
        };
        (int insertionIndex, bool removesCurrent) = ProjectViewModel.ResolveInsertion(
            project, new(position, project.CurrentScene?.Metadata.Id, false));
        Domain.Project.Scene[] before = project.Scenes.ToArray();
        List<Domain.Project.Scene> after = [.. before];
        // When the resolved insertion replaces the current slide, that slide is removed at the
        // same index the imported slides take.
        if (removesCurrent) after.RemoveAt(insertionIndex);
        after.InsertRange(insertionIndex, resources.Scenes);
        string previousText = project.TeleprompterText;
        // With previous text "A" and imported text "B" the result is "A\n\nB". Empty imported text
        // keeps "A", and an empty previous text yields "B".
        string updatedText = string.IsNullOrEmpty(text) ? previousText
            : string.IsNullOrEmpty(previousText) ? text : previousText + "\n\n" + text;
        Commands.SlideCollectionChangeCommand command = new(
            project, before, after, project.CurrentScene, project.AudioRouting,
            "Import document", resources.Scenes[0], document.SlideSelection,
            beforeTeleprompterText: previousText, afterTeleprompterText: updatedText);
        using CommandHistoryPublication history = CommandHistoryPublication.Prepare([(document.UndoServices.Manager, command)]);
        // A change signalled as external still runs the cancellation, document and history checks
        // before throwing.
        void ValidatePublication(bool external)
        {
            token.ThrowIfCancellationRequested();
            context.ValidateDocument();
            history.EnsureValid();
            if (external) throw new InvalidOperationException("The document changed during import publication.");
        }
        Domain.Project.Project.ReplaceSlidesBatch([new(project, after, resources.Scenes[0].Metadata.Id,
            project.AudioRouting, ValidatePublication, TeleprompterText: updatedText)], () =>
        {
            ValidatePublication(false);
            resources.Commit();
        });
        // Runs only after the batch succeeded; the command and history are finalized before the
        // committed result is recorded.
        command.CompleteInitialPublication();
        history.Commit();
        committed();
    }
    private static void ValidateFormat(string format)
    {
        if (format is not ("pptx" or "pdf" or "jpres"))
            throw new ArgumentException("Use format pptx, pdf or jpres.");
    }

    /// <summary>
    /// The root is the parent of each document's ResourceBasePath. For "/data/projects/abc/" it is
    /// "/data/projects", so any path starting with "/data/projects/" is rejected. Comparison
    /// ignores case only on Windows.
    /// </summary>
    private void EnsureOutsideManagedStorage(string path)
    {
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        foreach (PresentationDocumentSession document in _workspace.Documents)
        {
            string root = Path.GetDirectoryName(
                Path.TrimEndingDirectorySeparator(document.StorageContext.ResourceBasePath))
                ?? document.StorageContext.ResourceBasePath;
            if (path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar,
                comparison))
                throw new ArgumentException(
                    "Converter paths must be outside managed document storage namespaces.");
        }
    }
    /// <summary>
    /// A null LastPage passes the range checks, because lifted comparisons with null are false.
    /// FirstPage 5 with LastPage 3 is rejected. For JPRES, only the default page options are
    /// accepted: first page 1, no last page, editable mode and 200 DPI.
    /// </summary>
    private static void ValidateImport(McpConverterImportOptions options)
    {
        ValidateFormat(options.Format);
        if (options.Destination is not ("current" or "new")
            || options.Placement is not ("afterCurrent" or "beginning" or "end")
            || options.Mode is not ("editable" or "images")
            || options.Dpi is < 72 or > 600 || options.FirstPage is < 1 or > 10_000
            || options.LastPage is < 1 or > 10_000
            || options.LastPage < options.FirstPage)
            throw new ArgumentException("Invalid converter destination, placement, range, mode or DPI.");
        if (options.Format == "jpres" && (options.FirstPage != 1 || options.LastPage.HasValue
            || options.Mode != "editable" || options.Dpi != 200))
            throw new ArgumentException("JPRES imports the full editable presentation; page rendering options are unsupported.");
    }
}
