/*
 * Checks and applies mutation requests against the active presentation document, with
 * per-storage-context bookkeeping held in a weak table. Prepare performs cheap checks and returns
 * a rejection result instead of throwing. It checks the document token, the idempotency key
 * format, prior receipts, busy state, receipt capacity and the expected revision. Execute runs
 * Prepare, marks the context in progress and flushes the undo recorder. It then lets the caller
 * build a plan that can re-run Validate, and pushes a GuardedCommand through the undo manager so
 * Validate runs again at commit. Keyed successes are stored as receipts so identical retries are
 * replayed, not applied again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Mcp;

/// <summary>
/// TargetSlideId defaults to null. The fingerprint covers Kind, TargetSlideId, ExpectedRevision and
/// Payload, but not DocumentToken or the key itself.
/// </summary>
internal sealed record McpDocumentMutationRequest(
    string DocumentToken,
    long ExpectedRevision,
    string? IdempotencyKey,
    string Kind,
    string Payload,
    Guid? TargetSlideId = default);

/// <summary>
/// A null Result means every check passed. A non-null Result is a rejection or a replayed success
/// that callers return unchanged.
/// </summary>
internal sealed record McpDocumentPreparation(
    PresentationDocumentSession Document,
    McpMotionApplyResult? Result);

internal sealed class McpDocumentMutationService
{
    /// <summary>
    /// Limits how many receipts one DocumentState keeps. It is checked only for keyed requests that
    /// are not already replays.
    /// </summary>
    private const int MaximumReceipts = 1024;

    private readonly Func<PresentationDocumentSession?> _getActiveDocument;
    /// <summary>
    /// Entries follow the lifetime of their ProjectStorageContext, so a new context starts with a
    /// fresh Id, no receipts and InProgress false.
    /// </summary>
    private readonly ConditionalWeakTable<ProjectStorageContext, DocumentState> _states = new();

    public McpDocumentMutationService(Func<PresentationDocumentSession?> getActiveDocument) =>
        _getActiveDocument = getActiveDocument;

    public PresentationDocumentSession RequireDocument()
    {
        var document = _getActiveDocument();
        // Requires a non-null document whose state is not Closed and whose storage context is
        // still open.
        return document?.State is { } state && state != PresentationDocumentState.Closed && !document.StorageContext.IsClosed
            ? document
            : throw new InvalidOperationException("No active document is available.");
    }

    /// <summary>
    /// Joins three colon-separated parts: the session id, the per-context DocumentState Id and the
    /// context Generation. A new storage context or a higher generation produces a different token,
    /// so stale tokens fail the checks in Prepare and Validate.
    /// </summary>
    public string Token(PresentationDocumentSession document) =>
        $"{document.SessionId:N}:{_states.GetValue(document.StorageContext, static _ => new DocumentState()).Id:N}:{document.StorageContext.Generation.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Callers use the returned token and ContentVersion as DocumentToken and ExpectedRevision in
    /// later requests.
    /// </summary>
    public McpMotionContext GetContext()
    {
        var document = RequireDocument();
        return new McpMotionContext(
            Token(document),
            document.Project.ContentVersion,
            document.Project.Title,
            document.Project.CurrentScene?.Metadata.Id,
            document.Project.Scenes
                .Select(static scene => new McpMotionSlideInfo(
                    scene.Metadata.Id,
                    scene.Metadata.Title,
                    scene.Elements.Count))
                .ToArray());
    }

    public McpDocumentPreparation Prepare(McpDocumentMutationRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var document = RequireDocument();
        // Every rejection reports the current token and revision, so the caller can resynchronise.
        McpDocumentPreparation Reject(string code, string path, string expected, string actual) =>
            new(document, Rejected(document, code, path, expected, actual));

        var token = Token(document);
        if (request.DocumentToken != token)
        {
            return Reject("DOCUMENT_CONFLICT", "$.documentToken", "active document token", request.DocumentToken);
        }

        var key = request.IdempotencyKey;
        // Valid keys are 1 to 128 characters of ASCII letters, digits, '-' or '_'. For example
        // "job_7-a" passes, while "" or "a b" is rejected.
        if (key is not null && (key.Length is < 1 or > 128 || key.Any(static character =>
                !char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '_')))
        {
            return Reject("IDEMPOTENCY_KEY", "$.idempotencyKey", "1..128 ASCII letters, digits, hyphen or underscore", "invalid key");
        }

        var state = _states.GetValue(document.StorageContext, static _ => new DocumentState());
        // Replay is checked before the busy and revision checks, so an identical retry returns the
        // stored result marked Replayed even after the revision has moved on.
        if (key is not null && state.Receipts.TryGetValue(key, out var existing))
        {
            return existing.Fingerprint == Fingerprint(request)
                ? new McpDocumentPreparation(document, existing.Result with { Replayed = true })
                : Reject("IDEMPOTENCY_CONFLICT", "$.idempotencyKey", "same exact request for a previously used key", "request differs");
        }

        var liveTextDraft = document.TextEditing.Active;
        if (liveTextDraft is not null && !liveTextDraft.IsClosed)
        {
            return Reject("DOCUMENT_BUSY", "$", "finish or cancel the active text edit before applying a new request", "native text draft is active");
        }

        // InProgress stops a second Execute on the same storage context while one is running.
        if (document.IsClosing || document.State is not PresentationDocumentState.Ready || state.InProgress)
        {
            return Reject("DOCUMENT_BUSY", "$", "ready document without active publication", "document unavailable");
        }

        // Capacity is checked after the replay lookup, so existing keys still replay when the
        // table is full.
        if (key is not null && state.Receipts.Count >= MaximumReceipts)
        {
            return Reject("IDEMPOTENCY_CAPACITY", "$.idempotencyKey", "at most 1024 unique successful requests per open document storage lifetime", "receipt budget exhausted");
        }

        // The revision must match exactly. Any edit since the client read the context rejects the
        // request.
        if (document.Project.ContentVersion != request.ExpectedRevision)
        {
            return Reject("REVISION_CONFLICT", "$.expectedRevision", document.Project.ContentVersion.ToString(CultureInfo.InvariantCulture), request.ExpectedRevision.ToString(CultureInfo.InvariantCulture));
        }

        return new McpDocumentPreparation(document, null);
    }

    public McpMotionApplyResult Execute(
        McpDocumentMutationRequest request,
        Func<PresentationDocumentSession, Action<bool>, McpDocumentMutationPlan> createPlan,
        CancellationToken cancellationToken)
    {
        var preparation = Prepare(request, cancellationToken);
        if (preparation.Result is { } rejected)
        {
            return rejected;
        }

        var document = preparation.Document;
        // Validate re-runs the document checks at later points and throws rejections, which the
        // catch below turns into results. Passing true for externalChanges forces a revision
        // conflict.
        void Validate(bool externalChanges)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The document must still be the active one by reference, and its token must still
            // equal the requested one.
            if (!ReferenceEquals(_getActiveDocument(), document) ||
                document.State is PresentationDocumentState.Closed || document.StorageContext.IsClosed || Token(document) != request.DocumentToken)
            {
                throw new McpDocumentMutationRejectedException(
                    "DOCUMENT_CONFLICT",
                    "$",
                    "same active document storage lifetime",
                    "document boundary changed");
            }

            if (document.IsClosing || document.State is not PresentationDocumentState.Ready ||
                document.TextEditing.Active is { IsClosed: false })
            {
                throw new McpDocumentMutationRejectedException(
                    "DOCUMENT_BUSY",
                    "$",
                    "ready document without active text editing",
                    "document unavailable");
            }

            if (externalChanges || document.Project.ContentVersion != request.ExpectedRevision)
            {
                throw new McpDocumentMutationRejectedException(
                    "REVISION_CONFLICT",
                    "$",
                    "expected document revision at commit",
                    "document content changed");
            }
        }

        var state = _states.GetValue(document.StorageContext, static _ => new DocumentState());
        // The fingerprint is taken before any change, from request fields only.
        var fingerprint = request.IdempotencyKey is null ? null : Fingerprint(request);
        // The flag is set before the try block, and the finally block clears it even if an
        // exception escapes.
        state.InProgress = true;
        try
        {
            // The recorder is flushed before the first Validate, so the revision check runs after
            // that flush.
            document.UndoServices.Recorder.Flush();
            Validate(false);
            // The plan factory receives Validate and may call it while building the plan.
            var plan = createPlan(document, Validate);
            // Wrapping makes the undo manager's execution step validate again immediately before
            // the inner command runs.
            var command = new GuardedCommand(plan.Command, () => Validate(false), plan.Changed);
            document.UndoServices.Manager.ExecuteCommand(command);
            // Executed stays false when the manager never called Execute on the command.
            if (!command.Executed)
            {
                return Rejected(document, "DOCUMENT_BUSY", "$", "available undo command boundary", "history rejected a reentrant command");
            }

            // ContentVersion is read after execution, so it reflects any revision change the
            // command made.
            var result = new McpMotionApplyResult(
                    true,
                    false,
                    request.DocumentToken,
                    document.Project.ContentVersion,
                    plan.SlideIds,
                    plan.Findings)
                { Changed = command.HasChanges };
            // Only successes are stored, so a rejected keyed request can be retried with the same
            // key.
            if (request.IdempotencyKey is { } acceptedKey)
            {
                state.Receipts.Add(acceptedKey, new Receipt(fingerprint!, result));
            }

            return result;
        }
        catch (McpDocumentMutationRejectedException exception)
        {
            // The token is recomputed here and may differ from the requested one when the document
            // boundary changed.
            return new McpMotionApplyResult(
                false,
                false,
                Token(document),
                document.Project.ContentVersion,
                Array.Empty<Guid>(),
                exception.Findings);
        }
        finally
        {
            state.InProgress = false;
        }
    }

    /// <summary>
    /// Builds a failed result with no slide ids and a single error finding whose repair hint
    /// repeats the expected value.
    /// </summary>
    public McpMotionApplyResult Rejected(PresentationDocumentSession document, string code, string path, string expected, string actual) =>
        new(
            false,
            false,
            Token(document),
            document.Project.ContentVersion,
            Array.Empty<Guid>(),
            [
                new CallaVia.Studio.Domain.Slides.Motion.MotionFinding(
                    code,
                    "error",
                    path,
                    "Document mutation rejected",
                    expected,
                    actual,
                    $"Read the current document context and repair the request: {expected}.")
            ]);

    /// <summary>
    /// Fields are joined with newlines, and a null TargetSlideId formats as empty.
    /// Convert.ToHexString renders the SHA-256 digest as 64 uppercase hex characters.
    /// </summary>
    private static string Fingerprint(McpDocumentMutationRequest request) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{request.Kind}\n{request.TargetSlideId:N}\n{request.ExpectedRevision.ToString(CultureInfo.InvariantCulture)}\n{request.Payload}")));

    private sealed record Receipt(string Fingerprint, McpMotionApplyResult Result);

    private sealed class DocumentState
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool InProgress { get; set; }
        public Dictionary<string, Receipt> Receipts { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Validation runs only on the first Execute, because _validate is cleared afterwards and later
    /// redo executions skip it. When changed is false, the inner command is never executed, yet
    /// Executed still becomes true.
    /// </summary>
    private sealed class GuardedCommand(IUndoRedoCommand inner, Action validate, bool changed) : IUndoRedoCommand, IEffectiveHistoryCommand
    {
        private IUndoRedoCommand _inner = inner;
        private Action? _validate = validate;
        public bool Executed { get; private set; }
        /// <summary>
        /// When changed is true but the inner command reports HasChanges false, the result is
        /// false. An inner command that does not implement the interface counts as changed.
        /// </summary>
        public bool HasChanges => changed && _inner is not IEffectiveHistoryCommand { HasChanges: false };
        public string Description => _inner.Description;
        public DateTime Timestamp => _inner.Timestamp;
        public long EstimatedRetainedBytes => _inner.EstimatedRetainedBytes;
        public void Execute()
        {
            _validate?.Invoke();
            if (changed)
            {
                _inner.Execute();
            }

            _validate = null;
            Executed = true;
        }
        public void Undo() => _inner.Undo();
        /// <summary>
        /// Merging is refused, so each guarded request stays a separate history entry.
        /// </summary>
        public bool CanMergeWith(IUndoRedoCommand other) => false;
        public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
        public void Dispose()
        {
            _validate = null;
            _inner.Dispose();
        }
    }
}
