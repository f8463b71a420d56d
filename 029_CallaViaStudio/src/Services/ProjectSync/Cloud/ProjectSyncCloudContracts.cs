/*
 * Wraps an HTTP client for a cloud project-sync service: every network call goes through an actor
 * check, transport errors become ProjectSyncCloudTransportException, non-success responses become
 * ProjectSyncCloudProblemException, and JSON bodies are handed to ProjectSyncCloudWire parsers.
 * Commands are first admitted into a command store and marked "transport_unknown" before they are
 * sent. They are then marked succeeded with the response body or given the returned problem code.
 * When an outcome is unknown, a receipt lookup by the same operation ID decides whether the
 * command already took effect, so a retry never needs a new ID. The file also declares a
 * revision-graph record and a coded format exception.
 */
using System.Net;
using System.Buffers;
using System.Text.Json;
using ProjectSyncIntegration = CallaVia.Studio.Services.ProjectSync.Integration;
namespace CallaVia.Studio.Services.ProjectSync.Cloud;
internal sealed class ProjectSyncCloudGateway
{
    private readonly ProjectSyncCloudHttpClient _http;
    private readonly ProjectSyncCloudCommandStore _commands;
    /// <summary>
    /// Optional; when null the actor check in EnsureScopedActor is skipped entirely.
    /// </summary>
    private readonly IProjectSyncActorIdentityProvider? _actors;
    internal ProjectSyncCloudGateway(ProjectSyncCloudHttpClient http, ProjectSyncCloudCommandStore commands, IProjectSyncActorIdentityProvider? actors = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _actors = actors;
    }
    internal ProjectSyncCloudCommandStore Commands => _commands;
    internal async Task<ProjectSyncCloudCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken) =>
        Parse(await Transport(() => _http.GetCapabilitiesAsync(cancellationToken)).ConfigureAwait(false), ProjectSyncCloudWire.ParseCapabilities);
    internal async Task<ProjectSyncCloudStatus> GetStatusAsync(Guid projectId, Guid? replicaId = null, CancellationToken cancellationToken = default)
    {
        var status = Parse(await Transport(() => _http.GetStatusAsync(projectId, replicaId, cancellationToken)).ConfigureAwait(false), ProjectSyncCloudWire.ParseStatus);
        // The client is asked for one project, so a reply about any other project ID is treated as
        // a protocol break rather than returned.
        if (status.ProjectId != projectId)
        {
            throw new ProjectSyncCloudProtocolException("Cloud status belongs to another project.");
        }

        return status;
    }
    internal async Task<ProjectSyncCloudAccessProjection> GetAccessAsync(Guid projectId, CancellationToken cancellationToken)
    {
        var access = Parse(await Transport(() => _http.GetAccessAsync(projectId, cancellationToken)).ConfigureAwait(false), ProjectSyncCloudWire.ParseAccess);
        if (access.ProjectId != projectId)
        {
            throw new ProjectSyncCloudProtocolException("Cloud access projection belongs to another project.");
        }

        return access;
    }
    internal async Task<ProjectSyncCloudLibraryPage> ListProjectsAsync(
        string scope,
        string? organizationId,
        Guid? cursor,
        int limit,
        CancellationToken cancellationToken)
    {
        var result = await Transport(() => _http.ListProjectsAsync(scope, organizationId, cursor, limit, cancellationToken))
            .ConfigureAwait(false);
        // No project check here, because a library page can span many projects.
        return Parse(result, ProjectSyncCloudWire.ParseLibrary);
    }
    internal async Task<ProjectSyncCloudUploadSession> GetUploadSessionAsync(
        Guid uploadId,
        long authorityEpoch,
        string prepareKind,
        Guid prepareOperationId,
        CancellationToken cancellationToken)
    {
        var result = await Transport(() => _http.GetUploadSessionAsync(
                uploadId,
                authorityEpoch,
                prepareKind,
                prepareOperationId,
                cancellationToken))
            .ConfigureAwait(false);
        return Parse(result, ProjectSyncCloudWire.ParseUploadSession);
    }
    internal async Task<ProjectSyncCloudUploadTicket> GetUploadTicketAsync(
        Guid uploadId,
        long authorityEpoch,
        Guid prepareOperationId,
        string prepareKind,
        Guid candidateId,
        CancellationToken cancellationToken)
    {
        // The same values go into the request body, and uploadId is passed both to the client call
        // and into that body.
        var body = ProjectSyncCloudWire.UploadTicket(authorityEpoch, prepareOperationId, prepareKind, candidateId, uploadId);
        var ticket = Parse(await Transport(() => _http.GetUploadTicketAsync(uploadId, body, cancellationToken)).ConfigureAwait(false), ProjectSyncCloudWire.ParseTicket);
        // The ticket credential is later sent to UploadUrl by UploadChunkAsync, so the URL must
        // match the client origin in scheme, host (case-insensitive) and port. For example, the
        // same host on another port is rejected.
        if (ticket.UploadUrl.Scheme != _http.Origin.Scheme || !ticket.UploadUrl.Host.Equals(_http.Origin.Host, StringComparison.OrdinalIgnoreCase) || ticket.UploadUrl.Port != _http.Origin.Port)
        {
            throw new ProjectSyncCloudProtocolException("Cloud upload URL escaped the Cloud origin.");
        }

        return ticket;
    }
    internal async Task<ProjectSyncCloudChunkAck> UploadChunkAsync(ProjectSyncCloudUploadTicket ticket, long offset, Stream bytes, long length, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        return Parse(await Transport(() => _http.UploadChunkAsync(ticket.UploadUrl, ticket.Ticket, offset, bytes, length, cancellationToken)).ConfigureAwait(false), ProjectSyncCloudWire.ParseChunkAck);
    }
    /// <summary>
    /// Returns the byte count the client reports as written to destination, starting at offset, for
    /// the object identified by its SHA-256 and length.
    /// </summary>
    internal async Task<long> DownloadObjectAsync(Guid projectId, Guid revisionId, ProjectSyncCloudObjectRef objectRef, long offset, Stream destination, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(objectRef);
        var result = await Transport(() => _http.DownloadObjectAsync(
                projectId,
                revisionId,
                objectRef.Sha256,
                offset,
                objectRef.Length,
                destination,
                cancellationToken)).ConfigureAwait(false);
        // Download results carry an optional failure instead of a body to parse, so the problem is
        // raised here rather than through Parse.
        if (result.Failure is { } failure)
        {
            throw Problem(failure);
        }

        return result.BytesWritten;
    }
    /// <summary>
    /// Sends a command at most once per stored success. A replayed command that already succeeded
    /// returns its stored result without any network call.
    /// </summary>
    internal async Task<JsonElement> ExecuteAsync(ProjectSyncCloudCommand command, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        EnsureScopedActor();
        var admitted = _commands.Admit(command);
        if (admitted.State == ProjectSyncCloudCommandState.Succeeded)
        {
            return ReadResult(admitted.Result!);
        }

        // A previous attempt left the outcome open, so the receipt is checked first. A null
        // receipt (404) falls through to a resend, and errors from the lookup propagate.
        if (admitted.LastProblemCode is "transport_unknown" or "operation_in_progress" &&
            await TryRecoverAsync(admitted, cancellationToken).ConfigureAwait(false) is { } recovered)
        {
            return recovered;
        }

        ProjectSyncCloudHttpResult response;
        try
        {
            // Repeated because the recovery attempt above awaited, and the send must run under the
            // required actor.
            EnsureScopedActor();
            // Recorded before sending so that a crash or lost response leaves the command marked
            // as outcome unknown. A later Admit or SettleAsync then looks up the receipt instead
            // of assuming it was never applied.
            _commands.RecordProblem(admitted.OperationId, "transport_unknown");
            response = await SendAsync(admitted, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsTransport(exception, cancellationToken))
        {
            if (await TryRecoverAsync(admitted, cancellationToken).ConfigureAwait(false) is { } recoveredAfterFailure)
            {
                return recoveredAfterFailure;
            }

            throw new ProjectSyncCloudTransportException("Cloud command outcome is unknown; it will be retried with the same operation ID.", exception);
        }

        if (response.IsSuccess)
        {
            // The raw body becomes the stored result that later replays return through ReadResult.
            _commands.MarkSucceeded(admitted.OperationId, response.Body);
            return ReadResult(response.Body);
        }

        var problem = Problem(response);
        // The server is still working on this operation ID, so the command stays outcome-unknown
        // and is not resent as new.
        if (problem.Problem.Code == "operation_in_progress")
        {
            _commands.RecordProblem(admitted.OperationId, "operation_in_progress");
            throw problem;
        }

        // A 5xx or 408 may have been applied server-side, so it is kept as "transport_unknown".
        // For example, 503 stays unknown, while a 400 with code "x" records "x", after which
        // IsOutcomeUnknown is false and SettleAsync reports NotApplied.
        if (response.StatusCode >= (int)HttpStatusCode.InternalServerError ||
            response.StatusCode == (int)HttpStatusCode.RequestTimeout)
        {
            _commands.RecordProblem(admitted.OperationId, "transport_unknown");
            throw problem;
        }

        _commands.RecordProblem(admitted.OperationId, problem.Problem.Code);
        throw problem;
    }
    /// <summary>
    /// Reduces a stored command to an outcome without resending it. Missing or definitively failed
    /// commands are NotApplied, stored successes are Succeeded, and open outcomes are resolved by
    /// receipt: no receipt gives NotApplied, a receipt gives Succeeded, and an in-progress or
    /// unreachable lookup gives Unknown.
    /// </summary>
    internal async Task<ProjectSyncCloudCommandOutcome> SettleAsync(Guid operationId, CancellationToken cancellationToken)
    {
        var command = _commands.TryLoad(operationId);
        if (command is null)
        {
            return ProjectSyncCloudCommandOutcome.NotApplied;
        }

        if (command.State == ProjectSyncCloudCommandState.Succeeded)
        {
            return ProjectSyncCloudCommandOutcome.Succeeded;
        }

        if (!IsOutcomeUnknown(command))
        {
            return ProjectSyncCloudCommandOutcome.NotApplied;
        }

        try
        {
            return await TryRecoverAsync(command, cancellationToken).ConfigureAwait(false) is null
                ? ProjectSyncCloudCommandOutcome.NotApplied
                : ProjectSyncCloudCommandOutcome.Succeeded;
        }
        catch (ProjectSyncCloudProblemException exception) when (exception.Problem.Code == "operation_in_progress")
        {
            return ProjectSyncCloudCommandOutcome.Unknown;
        }
        catch (ProjectSyncCloudTransportException)
        {
            return ProjectSyncCloudCommandOutcome.Unknown;
        }
    }
    /// <summary>
    /// True only for a Pending command whose last problem is one of the two codes meaning the
    /// server may or may not have applied it.
    /// </summary>
    internal static bool IsOutcomeUnknown(ProjectSyncCloudCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        return command.State == ProjectSyncCloudCommandState.Pending &&
            command.LastProblemCode is "transport_unknown" or "operation_in_progress";
    }
    /// <summary>
    /// Returns the stored result when the server has a succeeded receipt and null when it has none
    /// (404). Any other failure throws, and on success the command is marked succeeded in the
    /// store.
    /// </summary>
    private async Task<JsonElement?> TryRecoverAsync(ProjectSyncCloudCommand command, CancellationToken cancellationToken)
    {
        EnsureScopedActor();
        ProjectSyncCloudHttpResult result;
        try
        {
            result = await _http.GetReceiptAsync(command.OperationId, command.Kind, command.AuthorityEpoch, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsTransport(exception, cancellationToken))
        {
            throw new ProjectSyncCloudTransportException("Cloud receipt lookup failed.", exception);
        }

        if (result.StatusCode == (int)HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!result.IsSuccess)
        {
            var problem = Problem(result);
            throw problem;
        }

        using var document = result.ReadJson();
        var receipt = ProjectSyncCloudWire.ParseReceipt(document.RootElement);
        // Guards against storing another operation's result under this operation ID.
        if (receipt.OperationId != command.OperationId || receipt.Kind != command.Kind)
        {
            throw new ProjectSyncCloudProtocolException("Cloud receipt belongs to another operation.");
        }

        if (receipt.State != "succeeded" || receipt.Result is not { } value)
        {
            // A receipt that exists but is not finished is reported as a 409
            // "operation_in_progress" problem, which callers treat as outcome unknown.
            throw new ProjectSyncCloudProblemException(new ProjectSyncCloudProblem(409, "operation_in_progress", true));
        }

        // Re-serialized to bytes so the stored result has the same form as a response body stored
        // on a direct success.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        _commands.MarkSucceeded(command.OperationId, bytes);
        return ReadResult(bytes);
    }
    private Task<ProjectSyncCloudHttpResult> SendAsync(ProjectSyncCloudCommand command, CancellationToken cancellationToken)
    {
        // Project() and Target() are evaluated only in the arms that use them, so Bootstrap and
        // CreateProject need neither ID, while Ack needs both.
        return command.Route switch
        {
            ProjectSyncCloudCommandRoute.Bootstrap =>
                _http.BootstrapAsync(command.Body, cancellationToken),
            ProjectSyncCloudCommandRoute.CreateProject =>
                _http.CreateProjectAsync(command.Body, cancellationToken),
            ProjectSyncCloudCommandRoute.CreateReplica =>
                _http.CreateReplicaAsync(Project(), command.Body, cancellationToken),
            ProjectSyncCloudCommandRoute.Prepare =>
                _http.PrepareAsync(Project(), command.Body, cancellationToken),
            ProjectSyncCloudCommandRoute.ResumeAdmission =>
                _http.ResumeCandidateAsync(Target(), command.Body, cancellationToken),
            ProjectSyncCloudCommandRoute.CancelCandidate =>
                _http.CancelCandidateAsync(Target(), command.Body, cancellationToken),
            ProjectSyncCloudCommandRoute.CompleteUpload =>
                _http.CompleteUploadAsync(Target(), command.Body, cancellationToken),
            ProjectSyncCloudCommandRoute.Commit =>
                _http.CommitAsync(Project(), command.Body, cancellationToken),
            ProjectSyncCloudCommandRoute.Ack =>
                _http.AckAsync(Project(), Target(), command.Body, cancellationToken),
            ProjectSyncCloudCommandRoute.ResolveConflict =>
                _http.ResolveConflictAsync(Project(), Target(), command.Body, cancellationToken),
            ProjectSyncCloudCommandRoute.UnlinkReplica =>
                _http.UnlinkReplicaAsync(Project(), Target(), command.Body, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(command)),
        };

        Guid Project() => command.ProjectId ?? throw new InvalidDataException("Cloud command is missing its project.");
        Guid Target() => command.TargetId ?? throw new InvalidDataException("Cloud command is missing its route target.");
    }
    /// <summary>
    /// Only HttpRequestException and IOException are converted. Cancellation and timeout exceptions
    /// pass through unchanged here, unlike in IsTransport.
    /// </summary>
    private async Task<T> Transport<T>(Func<Task<T>> call)
    {
        EnsureScopedActor();
        try
        {
            return await call().ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new ProjectSyncCloudTransportException("Cloud is unreachable.", exception);
        }
        catch (IOException exception)
        {
            throw new ProjectSyncCloudTransportException("Cloud connection was interrupted.", exception);
        }
    }
    /// <summary>
    /// Throws only when a provider exists, an ambient actor scope is set, and the provider's
    /// current actor differs from it. With no scope set, any actor passes.
    /// </summary>
    private void EnsureScopedActor()
    {
        if (_actors is not null &&
            ProjectSyncCloudActorScope.Current is { } required &&
            _actors.CurrentActor != required)
        {
            throw new ProjectSyncCloudActorMismatchException();
        }
    }

    /// <summary>
    /// LogCall always returns true, so the result depends only on the exception test. HttpClient
    /// reports its own timeout as a TaskCanceledException with an inner TimeoutException, which
    /// counts as transport, while a cancelled caller token does not.
    /// </summary>
    private static bool IsTransport(Exception exception, CancellationToken cancellationToken) =>
        LogCall(nameof(IsTransport)) &&
        (exception is HttpRequestException or IOException ||
         exception is TaskCanceledException && !cancellationToken.IsCancellationRequested && exception.InnerException is TimeoutException);
    /// <summary>
    /// The document is disposed when Parse returns, so parsers must copy out what they keep rather
    /// than hold JsonElements from it.
    /// </summary>
    private static T Parse<T>(ProjectSyncCloudHttpResult result, Func<JsonElement, T> parser)
    {
        if (!result.IsSuccess)
        {
            throw Problem(result);
        }

        using var document = result.ReadJson();
        return parser(document.RootElement);
    }
    private static JsonElement ReadResult(byte[] bytes)
    {
        using var document = ProjectSyncCloudWire.ParseDocument(bytes);
        // Cloned so the returned element stays valid after the document is disposed.
        return document.RootElement.Clone();
    }
    /// <summary>
    /// Builds the problem from the status code, the body and the Retry-After value, so callers see
    /// the server's code and retry hint.
    /// </summary>
    internal static ProjectSyncCloudProblemException Problem(ProjectSyncCloudHttpResult result) =>
        new(ProjectSyncCloudWire.ParseProblem(result.StatusCode, result.Body, result.RetryAfter));

    private static bool LogCall(string method)
    {
        return true;
    }
}
/// <summary>
/// Describes one revision's object graph as assembled from downloads: its root object, slide order,
/// entries, the directory holding the objects, and byte and object counts.
/// </summary>
internal sealed record ProjectSyncCloudRevisionGraph(
    Guid RevisionId,
    ProjectSyncCloudObjectRef Root,
    IReadOnlyList<string> SlideOrder,
    IReadOnlyList<ProjectSyncIntegration.ProjectSyncGraphEntry> Entries,
    string ObjectDirectory,
    long DownloadedBytes,
    int DownloadedObjects);
/// <summary>
/// Carries a machine-readable code alongside the message, so handlers can branch on Code rather
/// than on text.
/// </summary>
internal sealed class ProjectSyncCloudFormatException(string code, string message) : Exception(message)
{
    internal string Code { get; } = code;
}
