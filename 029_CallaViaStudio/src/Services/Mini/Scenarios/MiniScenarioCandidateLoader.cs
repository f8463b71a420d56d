/*
 * Turns scenario sources into draft candidates whose resource payloads have been copied into a
 * fresh resource workspace. The loader validates a .vlss file with either the trusted or the
 * untrusted contract check. It then rewinds the same stream, reads it as a zip archive, and
 * captures every declared resource into the workspace, checking each stored descriptor against the
 * validated one. Text import is delegated to MiniScenarioTxtImporter. The materializer sits above
 * any loader: it detaches the workspace and passes it with the document to a caller-supplied
 * commit callback. Ownership moves by nulling the local reference once it is handed on. Finally
 * blocks dispose whatever is still owned, and swallow only a WorkspaceFailure cleanup error while
 * another exception is already propagating.
 */
using ArgumentException = System.ArgumentException;
using ArgumentNullException = System.ArgumentNullException;
using Exception = System.Exception;
using File = System.IO.File;
using FileAccess = System.IO.FileAccess;
using FileMode = System.IO.FileMode;
using FileNotFoundException = System.IO.FileNotFoundException;
using FileShare = System.IO.FileShare;
using FileStream = System.IO.FileStream;
using IOException = System.IO.IOException;
using InvalidDataException = System.IO.InvalidDataException;
using Path = System.IO.Path;
using StringComparison = System.StringComparison;
using ZipArchive = System.IO.Compression.ZipArchive;
using ZipArchiveEntry = System.IO.Compression.ZipArchiveEntry;
using ZipArchiveMode = System.IO.Compression.ZipArchiveMode;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

namespace CallaVia.Studio.Services.Mini.Scenarios;

internal sealed class MiniScenarioCandidateLoader : IMiniScenarioCandidateLoader
{
    /// <summary>
    /// Read buffer for the source file stream.
    /// </summary>
    private const int BufferSize = 64 * 1024;

    internal static MiniScenarioCandidateLoader Instance { get; } = new();

    private MiniScenarioCandidateLoader()
    {
    }

    /// <summary>
    /// The trusted and untrusted loads differ only in which validator checks the file. Resource
    /// capture and cleanup are identical.
    /// </summary>
    public Task<MiniScenarioDraftCandidate> LoadTrustedAsync(
        string sourcePath,
        string workspaceOwnerRoot,
        CancellationToken cancellationToken,
        Action<Exception>? cleanupFailureSink = null,
        Action<MiniScenarioResourceWorkspace>? cleanupPendingSink = null) =>
        LoadCoreAsync(
            sourcePath,
            workspaceOwnerRoot,
            untrusted: false,
            cancellationToken,
            cleanupFailureSink,
            cleanupPendingSink);

    public Task<MiniScenarioDraftCandidate> LoadUntrustedAsync(
        string sourcePath,
        string workspaceOwnerRoot,
        CancellationToken cancellationToken,
        Action<Exception>? cleanupFailureSink = null,
        Action<MiniScenarioResourceWorkspace>? cleanupPendingSink = null) =>
        LoadCoreAsync(
            sourcePath,
            workspaceOwnerRoot,
            untrusted: true,
            cancellationToken,
            cleanupFailureSink,
            cleanupPendingSink);

    /// <summary>
    /// The workspace is created before the file is opened so captured resources have a destination.
    /// On success its ownership passes to the returned candidate. On any failure it is disposed
    /// here.
    /// </summary>
    private static async Task<MiniScenarioDraftCandidate> LoadCoreAsync(
        string sourcePath,
        string workspaceOwnerRoot,
        bool untrusted,
        CancellationToken cancellationToken,
        Action<Exception>? cleanupFailureSink,
        Action<MiniScenarioResourceWorkspace>? cleanupPendingSink)
    {
        var workspace = MiniScenarioResourceWorkspace.Create(
            workspaceOwnerRoot,
            cleanupFailureSink,
            cleanupPendingSink: cleanupPendingSink);
        Exception? primaryFailure = null;
        try
        {
            ScenarioDocument document;
            try
            {
                await using var input = new FileStream(
                    sourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    BufferSize,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                // Validation consumes the stream and returns the parsed document, whose declared
                // resources drive the capture loop below.
                document = await (
                    untrusted
                        ? VlScenarioContractValidator.ValidateUntrustedAsync(
                            input,
                            cancellationToken)
                        : VlScenarioContractValidator.ValidateAsync(
                            input,
                            cancellationToken))
                    .ConfigureAwait(false);

                // Rewinds because validation has read the stream. leaveOpen keeps the FileStream
                // owned by its own await using, so it is not closed twice.
                input.Position = 0;
                using var archive = new ZipArchive(
                    input,
                    ZipArchiveMode.Read,
                    leaveOpen: true);
                // Only resources the document declares are copied. Other archive entries are never
                // opened.
                foreach (ScenarioResource expected in document.Resources)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A resource whose Id value is "x" is looked up as the entry "resources/x".
                    string entryName = "resources/" + expected.Id.Value;
                    ZipArchiveEntry entry = archive.GetEntry(entryName) ??
                        throw new VlScenarioContractException(
                            VlScenarioContractErrorCode.MissingResource,
                            "A declared resource payload is missing.");
                    await using Stream entryStream = entry.Open();
                    // Any difference between the descriptor returned for the stored copy and the
                    // validated descriptor aborts the load with IntegrityMismatch. The workspace,
                    // including whatever it has captured, is then disposed in the outer finally.
                    ScenarioResource actual = await workspace.CaptureAsync(
                        entryStream,
                        expected.FileName,
                        expected.MediaType,
                        cancellationToken).ConfigureAwait(false);
                    if (actual != expected)
                    {
                        throw new VlScenarioContractException(
                            VlScenarioContractErrorCode.IntegrityMismatch,
                            "Materialized resource does not match its validated descriptor.");
                    }
                }
            }
            catch (FileNotFoundException exception)
            {
                throw new MiniScenarioStoreException(
                    MiniScenarioStoreErrorCode.SourceNotFound,
                    "Trusted scenario source was not found.",
                    exception);
            }
            catch (DirectoryNotFoundException exception)
            {
                throw new MiniScenarioStoreException(
                    MiniScenarioStoreErrorCode.SourceNotFound,
                    "Trusted scenario source was not found.",
                    exception);
            }

            // Last cancellation point while the workspace is still owned here, so cancelling now
            // still cleans it up.
            cancellationToken.ThrowIfCancellationRequested();

            var candidate = new MiniScenarioDraftCandidate(
                document,
                workspace,
                sourcePath);
            // Nulling hands the workspace to the candidate, so the finally block will not dispose
            // it.
            workspace = null;
            return candidate;
        }
        catch (Exception exception)
        {
            primaryFailure = exception;
            throw;
        }
        finally
        {
            // On success the workspace is null and nothing happens. A cleanup error of any other
            // code, or any cleanup error when there is no primary failure, propagates.
            if (workspace is not null)
            {
                try
                {
                    await workspace.DisposeAsync().ConfigureAwait(false);
                }
                catch (MiniScenarioStoreException cleanupException) when (
                    primaryFailure is not null &&
                    cleanupException.Code == MiniScenarioStoreErrorCode.WorkspaceFailure)
                {
                }
            }
        }
    }

    /// <summary>
    /// The importer builds its own candidate and workspace. The workspace is detached into a new
    /// draft candidate whose source path is null, so no file is recorded as the draft's source. The
    /// text candidate is always disposed afterwards.
    /// </summary>
    public async Task<MiniScenarioDraftCandidate> ImportTxtAsync(
        string sourcePath,
        string workspaceOwnerRoot,
        MiniScenarioTxtImportOptions options,
        CancellationToken cancellationToken,
        Action<Exception>? cleanupFailureSink = null,
        Action<MiniScenarioResourceWorkspace>? cleanupPendingSink = null)
    {
        MiniScenarioTxtImportCandidate? txtCandidate = null;
        Exception? primaryFailure = null;
        try
        {
            txtCandidate = await MiniScenarioTxtImporter.ImportAsync(
                    sourcePath,
                    workspaceOwnerRoot,
                    options,
                    cancellationToken,
                    cleanupFailureSink,
                    cleanupPendingSink)
                .ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();
            MiniScenarioResourceWorkspace workspace =
                txtCandidate.DetachWorkspace();
            return new MiniScenarioDraftCandidate(
                txtCandidate.Document,
                workspace,
                sourcePath: null);
        }
        catch (Exception exception)
        {
            primaryFailure = exception;
            throw;
        }
        finally
        {
            try
            {
                // If the import throws before assigning, txtCandidate is null and a completed
                // ValueTask is awaited instead.
                await (txtCandidate?.DisposeAsync() ?? ValueTask.CompletedTask)
                    .ConfigureAwait(false);
            }
            catch (MiniScenarioStoreException cleanupException) when (
                primaryFailure is not null &&
                cleanupException.Code == MiniScenarioStoreErrorCode.WorkspaceFailure)
            {
            }
        }
    }
}

/// <summary>
/// Holds the workspace root and the two cleanup sinks so each load and import uses the same
/// settings. Callers supply only the source and a commit callback.
/// </summary>
internal sealed class MiniScenarioCandidateMaterializer
{
    private readonly IMiniScenarioCandidateLoader _candidateLoader;
    private readonly Action<Exception> _failureSink;
    private readonly Action<MiniScenarioResourceWorkspace> _cleanupPendingSink;
    private readonly string _workspaceOwnerRoot;

    internal MiniScenarioCandidateMaterializer(
        string workspaceOwnerRoot,
        IMiniScenarioCandidateLoader candidateLoader,
        Action<Exception> failureSink,
        Action<MiniScenarioResourceWorkspace> cleanupPendingSink)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceOwnerRoot);
        ArgumentNullException.ThrowIfNull(candidateLoader);
        ArgumentNullException.ThrowIfNull(failureSink);
        ArgumentNullException.ThrowIfNull(cleanupPendingSink);
        _workspaceOwnerRoot = workspaceOwnerRoot;
        _candidateLoader = candidateLoader;
        _failureSink = failureSink;
        _cleanupPendingSink = cleanupPendingSink;
    }

    /// <summary>
    /// Uses the same root and sinks as loaded workspaces. The caller owns and must dispose the
    /// result.
    /// </summary>
    internal MiniScenarioResourceWorkspace CreateEmptyWorkspace() =>
        MiniScenarioResourceWorkspace.Create(
            _workspaceOwnerRoot,
            _failureSink,
            cleanupPendingSink: _cleanupPendingSink);

    internal async Task<ScenarioSessionCommandResult> OpenTrustedAsync(
        string source,
        CancellationToken cancellationToken,
        Func<
            ScenarioDocument,
            MiniScenarioResourceWorkspace,
            string?,
            CancellationToken,
            ScenarioSessionCommandResult> commit) =>
        await OpenAsync(
                source,
                untrusted: false,
                cancellationToken,
                commit)
            .ConfigureAwait(false);

    internal async Task<ScenarioSessionCommandResult> OpenUntrustedAsync(
        string source,
        CancellationToken cancellationToken,
        Func<
            ScenarioDocument,
            MiniScenarioResourceWorkspace,
            string?,
            CancellationToken,
            ScenarioSessionCommandResult> commit) =>
        await OpenAsync(
                source,
                untrusted: true,
                cancellationToken,
                commit)
            .ConfigureAwait(false);

    /// <summary>
    /// Steps: load, check cancellation, detach the workspace, then call commit. If commit returns,
    /// it owns the workspace. If commit or anything earlier throws after detachment, the workspace
    /// is disposed here. The candidate is disposed in every case once it exists.
    /// </summary>
    private async Task<ScenarioSessionCommandResult> OpenAsync(
        string source,
        bool untrusted,
        CancellationToken cancellationToken,
        Func<
            ScenarioDocument,
            MiniScenarioResourceWorkspace,
            string?,
            CancellationToken,
            ScenarioSessionCommandResult> commit)
    {
        ArgumentNullException.ThrowIfNull(commit);
        MiniScenarioResourceWorkspace? workspace = null;
        MiniScenarioDraftCandidate? candidate = null;
        Exception? primaryFailure = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            candidate = untrusted
                ? await _candidateLoader.LoadUntrustedAsync(
                        source,
                        _workspaceOwnerRoot,
                        cancellationToken,
                        _failureSink,
                        _cleanupPendingSink)
                    .ConfigureAwait(false)
                : await _candidateLoader.LoadTrustedAsync(
                        source,
                        _workspaceOwnerRoot,
                        cancellationToken,
                        _failureSink,
                        _cleanupPendingSink)
                    .ConfigureAwait(false);

            // Cancellation observed after loading disposes the still-attached workspace through
            // the candidate.
            cancellationToken.ThrowIfCancellationRequested();
            workspace = candidate.DetachWorkspace();
            ScenarioSessionCommandResult result = commit(
                candidate.Document,
                workspace,
                candidate.SourcePath,
                cancellationToken);
            // Commit has taken the workspace, so the finally block must not dispose it.
            workspace = null;
            return result;
        }
        catch (Exception exception)
        {
            primaryFailure = exception;
            throw;
        }
        finally
        {
            if (workspace is not null)
            {
                await DisposeAfterFailureAsync(
                    workspace,
                    primaryFailure,
                    "Open workspace").ConfigureAwait(false);
            }
            // Runs on success too, since only the detached workspace leaves this method.
            if (candidate is not null)
            {
                await DisposeAfterFailureAsync(
                    candidate,
                    primaryFailure,
                    "Open candidate").ConfigureAwait(false);
            }
        }
    }

    internal async Task<ScenarioSessionCommandResult> ImportTxtAsync(
        string sourcePath,
        MiniScenarioTxtImportOptions options,
        CancellationToken cancellationToken,
        Func<
            ScenarioDocument,
            MiniScenarioResourceWorkspace,
            string?,
            CancellationToken,
            ScenarioSessionCommandResult> commit)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(commit);
        MiniScenarioResourceWorkspace? workspace = null;
        MiniScenarioDraftCandidate? candidate = null;
        Exception? primaryFailure = null;
        try
        {
            candidate = await _candidateLoader
                .ImportTxtAsync(
                    sourcePath,
                    _workspaceOwnerRoot,
                    options,
                    cancellationToken,
                    _failureSink,
                    _cleanupPendingSink)
                .ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();
            workspace = candidate.DetachWorkspace();
            // Text imports pass no source path to commit.
            ScenarioSessionCommandResult result = commit(
                candidate.Document,
                workspace,
                null,
                cancellationToken);
            workspace = null;
            return result;
        }
        catch (Exception exception)
        {
            primaryFailure = exception;
            throw;
        }
        finally
        {
            if (workspace is not null)
            {
                await DisposeAfterFailureAsync(
                    workspace,
                    primaryFailure,
                    "Import workspace").ConfigureAwait(false);
            }
            if (candidate is not null)
            {
                await DisposeAfterFailureAsync(
                    candidate,
                    primaryFailure,
                    "Import candidate").ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Disposes the owner and suppresses only a WorkspaceFailure raised while another exception is
    /// in flight. On the success path every cleanup error propagates.
    /// </summary>
    private static async Task DisposeAfterFailureAsync(
        IAsyncDisposable owner,
        Exception? primaryFailure,
        string operation)
    {
        try
        {
            await owner.DisposeAsync().ConfigureAwait(false);
        }
        catch (MiniScenarioStoreException cleanupException) when (
            primaryFailure is not null &&
            cleanupException.Code == MiniScenarioStoreErrorCode.WorkspaceFailure)
        {
        }
    }
}
