/*
 * Serializes MCP workspace requests to create, open, activate, rename or save projects against one
 * PresentationWorkspace. ExecuteAsync first checks the idempotency key and replays a stored
 * receipt, then blocks overlapping operations and dispatches on the request kind. Each successful
 * result is recorded. Switching and saving pass guard callbacks into the workspace's guarded
 * calls, so the workspace revision, active document, token, content version and open text drafts
 * are checked again while the asynchronous work runs. Renaming goes through
 * McpDocumentMutationService as an undoable command. Rejections and the listed I/O-style
 * exceptions come back as results carrying a MotionFinding instead of propagating.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Slides.Motion;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Mcp;

/// <summary>
/// Runs one project creation, open, activation, rename or save at a time and
/// keeps an idempotency receipt for each successful operation per host lifetime.
/// </summary>
internal sealed class McpWorkspaceService
{
    private readonly PresentationWorkspace _workspace;
    private readonly McpDocumentMutationService _mutations;
    /// <summary>
    /// Receipts keyed by idempotency key with ordinal comparison; nothing removes them, so only the
    /// 1024 cap in ExecuteAsync bounds them.
    /// </summary>
    private readonly Dictionary<string, Receipt> _receipts = new(StringComparer.Ordinal);
    /// <summary>
    /// Set before the first await in ExecuteAsync, so a call that arrives while another is awaiting
    /// sees it and gets WORKSPACE_BUSY.
    /// </summary>
    private bool _inProgress;

    public McpWorkspaceService(PresentationWorkspace workspace, McpDocumentMutationService mutations)
    {
        _workspace = workspace;
        _mutations = mutations;
    }

    public McpWorkspaceSnapshot GetSnapshot()
    {
        long revision = _workspace.WorkspaceRevision;
        PresentationDocumentSession? active = _workspace.ActiveDocument;
        return new McpWorkspaceSnapshot(
            revision,
            active is null ? null : _mutations.Token(active),
            _workspace.Documents.Select(Describe).ToArray());
    }

    public async Task<McpWorkspaceResult> ExecuteAsync(McpWorkspaceRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Keys such as "deck-1_a" pass; "deck.1", an empty key or a 129-character key is rejected
        // before anything is looked up.
        if (string.IsNullOrEmpty(request.IdempotencyKey) || request.IdempotencyKey.Length > 128 ||
            request.IdempotencyKey.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
        {
            return Reject("IDEMPOTENCY_KEY", "Use 1..128 ASCII letters, digits, hyphens or underscores.");
        }

        // The fingerprint is the JSON form of the whole request, so a reused key matches only if
        // every field, including paths, tokens and hashes, serializes identically.
        string fingerprint = JsonSerializer.Serialize(request);
        // Replays are checked before the busy and capacity checks, so a known key still answers
        // while another operation runs or the store is full. The replayed result keeps the
        // snapshot taken when it first ran.
        if (_receipts.TryGetValue(request.IdempotencyKey, out Receipt? prior))
        {
            return prior.Fingerprint == fingerprint
                ? prior.Result with { Replayed = true }
                : Reject("IDEMPOTENCY_CONFLICT", "Use the same exact request for a previously used key.");
        }

        if (_inProgress || _workspace.IsDisposingOrDisposed)
            return Reject("WORKSPACE_BUSY", "Wait for the current workspace operation to finish.");

        if (_receipts.Count >= 1024)
            return Reject("IDEMPOTENCY_CAPACITY", "Workspace receipt capacity is 1024 successful operations per host lifetime.");

        _inProgress = true;
        try
        {
            McpWorkspaceResult result = request.Kind switch
            {
                "create" or "open" or "activate" => await SwitchAsync(request, cancellationToken),
                "rename" => MutateTitle(request, cancellationToken),
                "save" or "save_as" => await SaveAsync(request, cancellationToken),
                _ => Reject("WORKSPACE_OPERATION", "Use create, open, activate, rename, save or save_as."),
            };
            // Only applied results are stored, so a rejected request can be retried with the same
            // key.
            if (result.Applied) _receipts.Add(request.IdempotencyKey, new Receipt(fingerprint, result));
            return result;
        }
        catch (WorkspaceRejectedException exception)
        {
            return Reject(exception.Code, exception.Message);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // The third Reject argument records the exception type and its HResult as eight hex
            // digits, for example "IOException:0x" followed by the code.
            DiagnosticsLogger.Error(nameof(McpWorkspaceService), exception);
            return Reject(
                "WORKSPACE_IO",
                "The native operation failed; inspect the destination and current workspace before retrying.",
                exception.GetType().Name + ":0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture));
        }
        finally
        {
            // Cleared even when an exception escapes, so a failure cannot leave the service
            // permanently busy.
            _inProgress = false;
        }
    }

    private async Task<McpWorkspaceResult> SwitchAsync(McpWorkspaceRequest request, CancellationToken cancellationToken)
    {
        // Captures the active document, its token and its content version so Guard can detect any
        // switch or edit made while the operation awaits.
        PresentationDocumentSession? previous = _workspace.ActiveDocument;
        string? previousToken = previous is null ? null : _mutations.Token(previous);
        long? previousRevision = previous?.Project.ContentVersion;
        // A missing expected revision becomes -1 and is compared like any other value.
        long expected = request.ExpectedWorkspaceRevision ?? -1;
        // registrationDelta is the number of revision bumps the caller expects by that point. With
        // expected 5, Guard(0) requires revision 5 and Guard(1) requires 6, after a newly
        // registered document has raised it once.
        void Guard(long registrationDelta)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_workspace.WorkspaceRevision != expected + registrationDelta)
                throw new WorkspaceRejectedException("WORKSPACE_CONFLICT", "Read project_list and use its current workspace revision.");
            if (!ReferenceEquals(previous, _workspace.ActiveDocument) ||
                (previous is not null && (_mutations.Token(previous) != previousToken ||
                    previous.Project.ContentVersion != previousRevision)))
            {
                throw new WorkspaceRejectedException("DOCUMENT_CONFLICT", "The active document changed while the operation was waiting.");
            }

            RejectDraft(previous);
        }

        Guard(0);
        PresentationDocumentSession document;
        switch (request.Kind)
        {
            case "create":
                ValidateTitle(request.Title);
                // Guard(0) and Guard(1) are handed to the workspace so it can recheck state, the
                // second expecting the one revision added by registering the created document.
                document = await _workspace.NewGuardedAsync(request.Title, () => Guard(0), () => Guard(1), cancellationToken);
                // Changed reports whether a different document became active.
                return Success(document, !ReferenceEquals(previous, document));
            case "open":
                string opened = ValidatePath(request.Path);
                // Opening a path that is already loaded (compared case-insensitively on Windows)
                // registers no new document, so the later check expects no revision bump (delta
                // 0); otherwise it expects 1.
                int delta = _workspace.Documents.Any(item => string.Equals(
                    item.FilePath, opened,
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) ? 0 : 1;
                document = await _workspace.OpenGuardedAsync(opened, () => Guard(0), () => Guard(delta), cancellationToken);
                return Success(document, !ReferenceEquals(previous, document));
            default:
                // Activation finds the target by the same token that project_list reports; an
                // unknown token is a DOCUMENT_CONFLICT.
                document = _workspace.Documents.FirstOrDefault(item => _mutations.Token(item) == request.DocumentToken)
                    ?? throw new WorkspaceRejectedException("DOCUMENT_CONFLICT", "Read project_list and select a current document token.");
                break;
        }

        // The target must also have no open text draft, in addition to the previous document
        // checked in Guard.
        RejectDraft(document);
        return !await _workspace.ActivateGuardedAsync(document, () => Guard(0), cancellationToken)
            ? Reject("WORKSPACE_BUSY", "Document activation was superseded or rejected.")
            : Success(document, !ReferenceEquals(previous, document));
    }

    private McpWorkspaceResult MutateTitle(McpWorkspaceRequest request, CancellationToken cancellationToken)
    {
        ValidateTitle(request.Title);
        // The mutation request carries no idempotency key of its own; the workspace receipt above
        // covers repeats.
        McpMotionApplyResult result = _mutations.Execute(
            new McpDocumentMutationRequest(
                request.DocumentToken ?? "",
                request.ExpectedRevision ?? -1,
                IdempotencyKey: null,
                Kind: "workspace_rename",
                Payload: request.Title),
            (document, _) => new McpDocumentMutationPlan(
                new RenameCommand(document, request.Title),
                Array.Empty<Guid>(),
                Changed: document.Project.Title != request.Title || document.Title != request.Title),
            cancellationToken);
        // On rejection, the mutation service's findings are passed through with a fresh snapshot.
        return result.Applied ? Success(_mutations.RequireDocument(), result.Changed) : new McpWorkspaceResult(
            false, false, false, GetSnapshot(), null, null, result.Findings);
    }

    private async Task<McpWorkspaceResult> SaveAsync(McpWorkspaceRequest request, CancellationToken cancellationToken)
    {
        // Prepare checks the document token and expected content revision; a non-null Result means
        // it refused and Document is not used.
        McpDocumentPreparation prepared = _mutations.Prepare(new McpDocumentMutationRequest(
            request.DocumentToken ?? "", request.ExpectedRevision ?? -1, IdempotencyKey: null, Kind: request.Kind, Payload: ""), cancellationToken);
        if (prepared.Result is not null) return new McpWorkspaceResult(
            false, false, false, GetSnapshot(), null, null, prepared.Result.Findings);
        PresentationDocumentSession document = prepared.Document!;
        // Save reuses the document's own FilePath, so a document that was never saved fails
        // ValidatePath and must use save_as with an explicit path.
        string path = ValidatePath(request.Kind == "save" ? document.FilePath : request.Path);
        // Rejects destinations inside any open document's resource base directory. The separator
        // is appended so that a base of C:\res does not match C:\resources\deck.vlsp.
        PresentationDocumentSession? owner = _workspace.Documents.FirstOrDefault(item => Path.GetFullPath(path)
            .StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(item.StorageContext.ResourceBasePath)) +
                Path.DirectorySeparatorChar, OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        if (owner != null) throw new WorkspaceRejectedException("PROJECT_PATH", "Save outside the managed temporary document resource directories.");

        // Plain save always replaces its file and so always needs the expected hash; save_as
        // without overwrite must not send one.
        bool overwrite = request.Kind == "save" || request.Overwrite;
        if (overwrite)
        {
            string? hash = request.ExpectedFileSha256;
            // Requires exactly 64 hexadecimal characters, upper or lower case.
            if (hash is null || hash.Length != 64 || !hash.All(Uri.IsHexDigit))
                throw new WorkspaceRejectedException("FILE_HASH_REQUIRED", "Replacement requires the expected 64-character destination SHA-256.");
        }
        else if (request.ExpectedFileSha256 is not null)
        {
            throw new WorkspaceRejectedException("FILE_HASH_UNEXPECTED", "Expected file SHA-256 is only used with overwrite=true.");
        }

        // Rechecked by the workspace during the save. The document must still be active, keep the
        // requested token, not be closing, remain at the expected content revision and have no
        // open draft.
        void Guard()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(document, _workspace.ActiveDocument) ||
                _mutations.Token(document) != request.DocumentToken || document.IsClosing)
            {
                throw new WorkspaceRejectedException("DOCUMENT_CONFLICT", "The document lifetime or active tab changed.");
            }

            if (document.Project.ContentVersion != request.ExpectedRevision)
                throw new WorkspaceRejectedException("REVISION_CONFLICT", "Read the current content revision before saving.");
            RejectDraft(document);
        }

        // The condition passes the overwrite flag and expected hash into the write and receives
        // InstalledSha256 once an archive is installed.
        var condition = new ProjectArchiveWriteCondition(overwrite, request.ExpectedFileSha256);
        try
        {
            bool saved = await _workspace.SaveGuardedAsync(document, path, Guard, condition, cancellationToken);
            // An installed hash means the file is committed even if saved is false; a document
            // ErrorMessage then becomes a warning finding instead of a rejection.
            if (condition.InstalledSha256 is { } installed)
            {
                McpWorkspaceResult committed = Success(document, true, installed) with
                {
                    Findings = document.ErrorMessage is null
                        ? Array.Empty<MotionFinding>()
                        : new[]
                        {
                            new MotionFinding(
                                "SAVE_POST_COMMIT_WARNING", "warning", "$",
                                "Native archive was saved", "post-save bookkeeping completed",
                                "post-save bookkeeping reported a failure",
                                "The file is committed. Inspect Studio's save status before further cloud synchronization.")
                        },
                };
                return committed;
            }

            return saved
                ? Success(document, true)
                : Reject("SAVE_REJECTED", "The native save was rejected; no archive was installed. Check the document state and destination.");
        }
        catch (OperationCanceledException) when (condition.InstalledSha256 is not null)
        {
            return Success(document, true, condition.InstalledSha256);
        }
    }

    /// <summary>
    /// Builds the per-document entry used in snapshots and results, including the dirty flag, state
    /// name, current content version and saved content version.
    /// </summary>
    private McpWorkspaceDocument Describe(PresentationDocumentSession document) => new(
        _mutations.Token(document), document.SessionId, document.Project.Title, document.FilePath,
        document.IsDirty, document.State.ToString(), document.Project.ContentVersion,
        document.SavedContentVersion);

    private McpWorkspaceResult Success(PresentationDocumentSession document, bool changed, string? hash = null) =>
        new(true, false, changed, GetSnapshot(), Describe(document), hash, Array.Empty<MotionFinding>());

    /// <summary>
    /// Every rejection is an error finding at path "$" with a fresh snapshot. The fix text is
    /// passed twice, in the slots where the save warning passes its expected-state text and its
    /// remedy.
    /// </summary>
    private McpWorkspaceResult Reject(string code, string fix, string actual = "request rejected") =>
        new(false, false, false, GetSnapshot(), null, null,
            new[] { new MotionFinding(code, "error", "$", "Workspace operation rejected", fix, actual, fix) });

    /// <summary>
    /// A document with no active draft, or a closed draft, passes; so does a null document.
    /// </summary>
    private static void RejectDraft(PresentationDocumentSession? document)
    {
        RichTextDraftSession? draft = document?.TextEditing.Active;
        if (draft is not null && !draft.IsClosed)
            throw new WorkspaceRejectedException("DOCUMENT_BUSY", "Finish or cancel the native text draft before this operation.");
    }

    private static void ValidateTitle(string? title)
    {
        // A title that is empty or whitespace, longer than 256 characters, or holds a tab or
        // newline is rejected.
        if (string.IsNullOrWhiteSpace(title) || title.Length > 256 || title.Any(char.IsControl))
            throw new WorkspaceRejectedException("PROJECT_TITLE", "Use a nonempty title of at most 256 characters without control characters.");
    }

    private static string ValidatePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) ||
            !string.Equals(Path.GetExtension(path), ".vlsp", StringComparison.OrdinalIgnoreCase))
        {
            throw new WorkspaceRejectedException("PROJECT_PATH", "Provide an absolute local .vlsp path; an unsaved document requires project_save_as.");
        }

        // On Windows a \\?\ prefix before a drive path is stripped, so \\?\C:\decks\a.vlsp is
        // checked as C:\decks\a.vlsp; other prefixed forms stay as they are and are refused below.
        string full = Path.GetFullPath(OperatingSystem.IsWindows() && path.StartsWith(@"\\?\", StringComparison.Ordinal) &&
            path.Length >= 7 && char.IsAsciiLetter(path[4]) && path[5] == ':' && path[6] == '\\' ? path[4..] : path);
        // UNC and device forms such as \\server\share\a.vlsp or //host/a.vlsp are refused after
        // normalization.
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.StartsWith("//", StringComparison.Ordinal))
            throw new WorkspaceRejectedException("PROJECT_PATH", "Network and device paths are not supported.");
        // On Windows any colon after the root is refused, so C:\a.vlsp:extra is rejected while the
        // drive colon in C:\ is allowed.
        if (full.Any(char.IsControl) || (OperatingSystem.IsWindows() && full.AsSpan(Path.GetPathRoot(full)!.Length).Contains(':')))
            throw new WorkspaceRejectedException("PROJECT_PATH", "Control characters and alternate data streams are not supported.");
        return full;
    }

    /// <summary>
    /// Pairs the request fingerprint with the result so a replay can tell an identical request from
    /// a conflicting one.
    /// </summary>
    private sealed record Receipt(string Fingerprint, McpWorkspaceResult Result);

    /// <summary>
    /// Carries a rejection code out of nested guards and validators; ExecuteAsync turns it into a
    /// Reject result.
    /// </summary>
    private sealed class WorkspaceRejectedException : Exception
    {
        public WorkspaceRejectedException(string code, string message) : base(message) => Code = code;
        public string Code { get; }
    }

    /// <summary>
    /// Captures both previous titles at construction. Execute sets the project and tab titles to
    /// the same new value, and Undo restores each to its own earlier value. The command never
    /// merges with others.
    /// </summary>
    private sealed class RenameCommand : IUndoRedoCommand
    {
        private readonly PresentationDocumentSession _document;
        private readonly string _title;
        private readonly string _previous;
        private readonly string _previousTabTitle;

        public RenameCommand(PresentationDocumentSession document, string title)
        {
            _document = document;
            _title = title;
            _previous = document.Project.Title;
            _previousTabTitle = document.Title;
            // The timestamp is taken in UTC when the command is built, not when it executes.
            Timestamp = DateTime.UtcNow;
        }

        public string Description => "Rename presentation";
        public DateTime Timestamp { get; }
        public void Execute() => Set(_title, _title);
        public void Undo() => Set(_previous, _previousTabTitle);
        private void Set(string value, string tabTitle)
        {
            _document.Project.Title = value;
            _document.Title = tabTitle;
        }
        public bool CanMergeWith(IUndoRedoCommand other) => false;
        public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
        public void Dispose()
        {
        }
    }
}
