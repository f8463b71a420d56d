/*
 * Talks to the Project Sync Cloud API on one fixed origin, and defines a validated baseline
 * record. JSON commands and metadata reads go through the control client under
 * api/v2/project-sync/, object downloads stream through that same client, and upload chunks are
 * PUT through a second client using a bearer ticket. Every request that goes out first enters the
 * write admission gate; a refusal surfaces as OperationCanceledException, and the gate's own
 * cancellation is linked with the caller's token. Responses are checked the same way each time:
 * redirects are refused, metadata bodies are capped at 1 MiB, and Retry-After is turned into a
 * wait time.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>
/// Owns both HttpClient instances it is given and disposes them in Dispose, so callers must not
/// share them with other owners.
/// </summary>
internal sealed class ProjectSyncCloudHttpClient : IDisposable
{
    /// <summary>
    /// 1 MiB (1,048,576 bytes) caps both outgoing command bodies and every response body read by
    /// ReadBoundedAsync, but not the object bytes streamed by DownloadObjectAsync.
    /// </summary>
    private const int MaximumMetadataResponseBytes = 1024 * 1024;

    /// <summary>
    /// Bound to the Cloud origin by the constructor check and used for all API routes and object
    /// downloads.
    /// </summary>
    private readonly HttpClient _control;
    /// <summary>
    /// Used only for upload chunk PUTs; its base address is never checked, so each upload URL is
    /// checked with SameOrigin at the call instead.
    /// </summary>
    private readonly HttpClient _ticketBytes;
    private readonly Uri _origin;
    /// <summary>
    /// Gate entered before each request; holding the returned activity keeps the request admitted
    /// until the method exits.
    /// </summary>
    private readonly IPresentationWriteAdmission _admission;

    internal ProjectSyncCloudHttpClient(
        HttpClient control,
        HttpClient ticketBytes,
        Uri cloudOrigin,
        IPresentationWriteAdmission admission)
    {
        _control = control ?? throw new ArgumentNullException(nameof(control));
        _ticketBytes = ticketBytes ?? throw new ArgumentNullException(nameof(ticketBytes));
        _admission = admission ?? throw new ArgumentNullException(nameof(admission));
        _origin = cloudOrigin ?? throw new ArgumentNullException(nameof(cloudOrigin));
        if (!_origin.IsAbsoluteUri
            || _origin.AbsolutePath != "/"
            || _origin.Query.Length != 0
            || _origin.Fragment.Length != 0
            || (_origin.Scheme != Uri.UriSchemeHttps
                && (_origin.Scheme != Uri.UriSchemeHttp || !_origin.IsLoopback)))
        {
            throw new ArgumentException(
                "Cloud sync origin must be HTTPS or loopback HTTP.",
                nameof(cloudOrigin));
        }
        // Only scheme, host and port of the control client's BaseAddress are compared, so its path
        // is not constrained here.
        if (_control.BaseAddress is null || !SameOrigin(_control.BaseAddress))
        {
            throw new ArgumentException(
                "Control client must be bound to the Cloud origin.",
                nameof(control));
        }
    }

    internal Uri Origin => _origin;

    internal Task<ProjectSyncCloudHttpResult> GetCapabilitiesAsync(
        CancellationToken cancellationToken) => SendAsync(
            HttpMethod.Get,
            "capabilities",
            body: null,
            cancellationToken);

    internal Task<ProjectSyncCloudHttpResult> ListProjectsAsync(
        string scope,
        string? organizationId,
        Guid? cursor,
        int limit,
        CancellationToken cancellationToken)
    {
        // Any scope other than these three literal values throws before a route is built.
        if (scope is not "personal" and not "organization" and not "shared")
        {
            throw new ArgumentOutOfRangeException(nameof(scope));
        }
        // An owner id must be present exactly when the scope is "organization": "personal" with an
        // id throws, and so does "organization" without one.
        if ((scope == "organization") != (organizationId is not null))
        {
            throw new ArgumentException(
                "Only the organization scope carries an owner.",
                nameof(organizationId));
        }
        // Only the owner id is escaped; the cursor goes through the wire id format and limit is
        // formatted invariantly but not range-checked. Example: scope "organization", owner "a b",
        // no cursor, limit 50 gives "projects?scope=organization&ownerId=a%20b&limit=50".
        var route = "projects?scope=" + scope
            + (organizationId is null
                ? string.Empty
                : "&ownerId=" + Uri.EscapeDataString(organizationId))
            + (cursor is null ? string.Empty : "&cursor=" + ProjectSyncCloudWire.Id(cursor.Value))
            + "&limit=" + limit.ToString(CultureInfo.InvariantCulture);
        return SendAsync(HttpMethod.Get, route, body: null, cancellationToken);
    }

    internal Task<ProjectSyncCloudHttpResult> GetStatusAsync(
        Guid projectId,
        Guid? replicaId,
        CancellationToken cancellationToken)
    {
        // The replica id is appended as a query only when supplied, e.g.
        // "projects/{id}/status?replicaId={id}".
        var route =
            $"projects/{Id(projectId)}/status"
            + (replicaId is null ? string.Empty : "?replicaId=" + Id(replicaId.Value));
        return SendAsync(HttpMethod.Get, route, body: null, cancellationToken);
    }

    internal Task<ProjectSyncCloudHttpResult> GetAccessAsync(
        Guid projectId,
        CancellationToken cancellationToken) => SendAsync(
            HttpMethod.Get,
            $"projects/{Id(projectId)}/access",
            body: null,
            cancellationToken);

    /// <summary>
    /// The frozen command bytes are sent as they are, after SendAsync has checked that they are a
    /// bounded JSON object; the same applies to every POST and DELETE command below.
    /// </summary>
    internal Task<ProjectSyncCloudHttpResult> BootstrapAsync(
        ReadOnlyMemory<byte> frozenCommand,
        CancellationToken cancellationToken) => SendAsync(
            HttpMethod.Post,
            "bootstrap",
            frozenCommand,
            cancellationToken);

    internal Task<ProjectSyncCloudHttpResult> CreateProjectAsync(
        ReadOnlyMemory<byte> frozenCommand,
        CancellationToken cancellationToken) => SendAsync(
            HttpMethod.Post,
            "projects",
            frozenCommand,
            cancellationToken);

    internal Task<ProjectSyncCloudHttpResult> CreateReplicaAsync(
        Guid projectId,
        ReadOnlyMemory<byte> frozenCommand,
        CancellationToken cancellationToken) => SendAsync(
            HttpMethod.Post,
            $"projects/{Id(projectId)}/replicas",
            frozenCommand,
            cancellationToken);

    internal Task<ProjectSyncCloudHttpResult> PrepareAsync(
        Guid projectId,
        ReadOnlyMemory<byte> frozenCommand,
        CancellationToken cancellationToken) => SendAsync(
            HttpMethod.Post,
            $"projects/{Id(projectId)}/prepare",
            frozenCommand,
            cancellationToken);

    internal Task<ProjectSyncCloudHttpResult> ResumeCandidateAsync(
        Guid candidateId,
        ReadOnlyMemory<byte> frozenCommand,
        CancellationToken cancellationToken) => SendAsync(
            HttpMethod.Post,
            $"candidates/{Id(candidateId)}/resume",
            frozenCommand,
            cancellationToken);

    internal Task<ProjectSyncCloudHttpResult> CancelCandidateAsync(
        Guid candidateId,
        ReadOnlyMemory<byte> frozenCommand,
        CancellationToken cancellationToken) => SendAsync(
            HttpMethod.Post,
            $"candidates/{Id(candidateId)}/cancel",
            frozenCommand,
            cancellationToken);

    internal Task<ProjectSyncCloudHttpResult> CommitAsync(
        Guid projectId,
        ReadOnlyMemory<byte> frozenCommand,
        CancellationToken cancellationToken) => SendAsync(
            HttpMethod.Post,
            $"projects/{Id(projectId)}/commit",
            frozenCommand,
            cancellationToken);

    internal Task<ProjectSyncCloudHttpResult> AckAsync(
        Guid projectId,
        Guid replicaId,
        ReadOnlyMemory<byte> frozenCommand,
        CancellationToken cancellationToken) => SendAsync(
            HttpMethod.Post,
            $"projects/{Id(projectId)}/replicas/{Id(replicaId)}/ack",
            frozenCommand,
            cancellationToken);

    internal Task<ProjectSyncCloudHttpResult> ResolveConflictAsync(
        Guid projectId,
        Guid conflictId,
        ReadOnlyMemory<byte> frozenCommand,
        CancellationToken cancellationToken) => SendAsync(
            HttpMethod.Post,
            $"projects/{Id(projectId)}/conflicts/{Id(conflictId)}/resolve",
            frozenCommand,
            cancellationToken);

    /// <summary>
    /// Unlike the other DELETE-shaped calls one might expect, this one carries the frozen command
    /// as a JSON body.
    /// </summary>
    internal Task<ProjectSyncCloudHttpResult> UnlinkReplicaAsync(
        Guid projectId,
        Guid replicaId,
        ReadOnlyMemory<byte> frozenCommand,
        CancellationToken cancellationToken) => SendAsync(
            HttpMethod.Delete,
            $"projects/{Id(projectId)}/replicas/{Id(replicaId)}",
            frozenCommand,
            cancellationToken);

    /// <summary>
    /// An empty or whitespace kind and a negative epoch are rejected before any admission or
    /// network work; the kind is URL-escaped into the query.
    /// </summary>
    internal Task<ProjectSyncCloudHttpResult> GetReceiptAsync(
        Guid originalOperationId,
        string originalKind,
        long authorityEpoch,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(originalKind);
        if (authorityEpoch < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(authorityEpoch));
        }
        return SendAsync(
            HttpMethod.Get,
            $"operations/{Id(originalOperationId)}?kind={Uri.EscapeDataString(originalKind)}&authorityEpoch={authorityEpoch}",
            body: null,
            cancellationToken);
    }

    /// <summary>
    /// The same argument rules apply as for receipts; the prepare kind is escaped and both ids use
    /// the wire id format.
    /// </summary>
    internal Task<ProjectSyncCloudHttpResult> GetUploadSessionAsync(
        Guid uploadId,
        long authorityEpoch,
        string prepareKind,
        Guid originalPrepareOperationId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prepareKind);
        if (authorityEpoch < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(authorityEpoch));
        }
        return SendAsync(
            HttpMethod.Get,
            $"uploads/{Id(uploadId)}?authorityEpoch={authorityEpoch}&prepareKind={Uri.EscapeDataString(prepareKind)}&prepareOperationId={Id(originalPrepareOperationId)}",
            body: null,
            cancellationToken);
    }

    internal Task<ProjectSyncCloudHttpResult> GetUploadTicketAsync(
        Guid uploadId,
        ReadOnlyMemory<byte> frozenCommand,
        CancellationToken cancellationToken) => SendAsync(
            HttpMethod.Post,
            $"uploads/{Id(uploadId)}/ticket",
            frozenCommand,
            cancellationToken);

    internal Task<ProjectSyncCloudHttpResult> CompleteUploadAsync(
        Guid uploadId,
        ReadOnlyMemory<byte> frozenCommand,
        CancellationToken cancellationToken) => SendAsync(
            HttpMethod.Post,
            $"uploads/{Id(uploadId)}/complete",
            frozenCommand,
            cancellationToken);

    /// <summary>
    /// Sends one chunk of bytes to an upload URL taken from a ticket, through the ticket client
    /// rather than the control client. Disposing the request at method exit also disposes the
    /// StreamContent and, through it, the caller's stream.
    /// </summary>
    internal async Task<ProjectSyncCloudHttpResult> UploadChunkAsync(
        Uri uploadUrl,
        string ticket,
        long offset,
        Stream bytes,
        long length,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(uploadUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(ticket);
        ArgumentNullException.ThrowIfNull(bytes);
        // A negative length or an unreadable stream is also reported as an out-of-range offset.
        if (offset < 0 || length < 0 || !bytes.CanRead)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }
        // The check compares only scheme, host and port, so a ticket URL on another host or port
        // is refused before the bearer ticket is attached.
        if (!SameOrigin(uploadUrl))
        {
            throw new InvalidDataException("Upload ticket URL escaped the Cloud origin.");
        }
        // TryEnter returning null means the gate refused entry; the OperationCanceledException
        // lets callers treat it like a cancellation.
        using var activity = _admission.TryEnter(
            out var admissionCancellation)
            ?? throw new OperationCanceledException(
                "Project Sync is paused by recording.");
        // Either the caller or the admission gate can cancel the send and the body read.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            admissionCancellation);
        using var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ticket);
        // The offset is sent as invariant digits in a header added without validation, since it is
        // not a standard header.
        request.Headers.TryAddWithoutValidation(
            "Upload-Offset",
            offset.ToString(CultureInfo.InvariantCulture));
        request.Content = new StreamContent(bytes);
        request.Content.Headers.ContentLength = length;
        request.Content.Headers.ContentType =
            new MediaTypeHeaderValue("application/octet-stream");
        // Reading headers first lets RejectRedirect run and lets ReadBoundedAsync enforce the size
        // cap on the response body.
        using var response = await _ticketBytes.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            linked.Token).ConfigureAwait(false);
        RejectRedirect(response);
        var status = (int)response.StatusCode;
        var body = await ReadBoundedAsync(response, linked.Token)
            .ConfigureAwait(false);
        return new ProjectSyncCloudHttpResult(
            status,
            body,
            RetryAfter(response));
    }

    /// <summary>
    /// Copies one content-addressed object into destination, starting at offset so an interrupted
    /// download can resume. The returned count is the number of bytes written by this call.
    /// </summary>
    internal async Task<ProjectSyncCloudDownloadResult> DownloadObjectAsync(
        Guid projectId,
        Guid revisionId,
        string sha256,
        long offset,
        long expectedLength,
        Stream destination,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (!ProjectSyncCloudWire.IsSha256(sha256))
        {
            throw new ArgumentException(
                "Object digest must be lowercase SHA-256.",
                nameof(sha256));
        }
        // offset may equal expectedLength but not exceed it; negative values throw.
        if (offset < 0 || expectedLength < 0 || offset > expectedLength)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }
        // Nothing remains to fetch, so a 206 result with zero bytes is returned without admission
        // or a request. Example: offset 1000 and expectedLength 1000.
        if (offset == expectedLength)
        {
            return new ProjectSyncCloudDownloadResult(206, 0, null);
        }
        using var activity = _admission.TryEnter(
            out var admissionCancellation)
            ?? throw new OperationCanceledException(
                "Project Sync is paused by recording.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            admissionCancellation);
        // Built here instead of going through SendAsync so the object body can stream past the 1
        // MiB metadata cap.
        var uri = new Uri(
            _origin,
            $"api/v2/project-sync/projects/{Id(projectId)}/revisions/{Id(revisionId)}/objects/{sha256}");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // A resumed download asks for "bytes=offset-"; a fresh one sends no Range header.
        if (offset > 0)
        {
            request.Headers.Range = new RangeHeaderValue(offset, null);
        }
        using var response = await _control.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            linked.Token).ConfigureAwait(false);
        RejectRedirect(response);
        var status = (int)response.StatusCode;
        // A fresh download must answer 200 and a resumed one 206. Example: offset 500 answered
        // with 200 is returned as a failure, with the bounded error body and zero bytes written,
        // so a full body is never appended after existing bytes.
        var expectedStatus = offset == 0 ? 200 : 206;
        if (status != expectedStatus)
        {
            return new ProjectSyncCloudDownloadResult(
                status,
                0,
                new ProjectSyncCloudHttpResult(
                    status,
                    await ReadBoundedAsync(response, linked.Token)
                        .ConfigureAwait(false),
                    RetryAfter(response)));
        }
        // Example: expectedLength 1000 and offset 400 give remaining 600, and a Content-Length of
        // 1000 throws. An absent header skips this check.
        var remaining = expectedLength - offset;
        if (response.Content.Headers.ContentLength is { } header
            && header != remaining)
        {
            throw new InvalidDataException(
                "Cloud object length does not match the manifest.");
        }
        // Range.Length is the total object size, so both the start and the total must match the
        // manifest; the check runs only when the header is present.
        if (offset > 0
            && response.Content.Headers.ContentRange is { } range
            && (range.From != offset || range.Length != expectedLength))
        {
            throw new InvalidDataException(
                "Cloud object range does not match the request.");
        }
        await using var stream = await response.Content
            .ReadAsStreamAsync(linked.Token)
            .ConfigureAwait(false);
        var buffer = new byte[81_920];
        long written = 0;
        while (true)
        {
            var count = await stream.ReadAsync(buffer, linked.Token)
                .ConfigureAwait(false);
            if (count == 0)
            {
                break;
            }
            written += count;
            // The overflow check comes before the write, so bytes beyond the manifest length from
            // that read never reach destination, though earlier reads already have.
            if (written > remaining)
            {
                throw new InvalidDataException(
                    "Cloud object exceeded its manifest length.");
            }
            await destination.WriteAsync(buffer.AsMemory(0, count), linked.Token)
                .ConfigureAwait(false);
        }
        // A body shorter than remaining ends the loop without an exception; the result reports the
        // bytes actually written.
        return new ProjectSyncCloudDownloadResult(status, written, null);
    }

    /// <summary>
    /// Shared path for every API route: admit, build the URL, attach and check the optional JSON
    /// body, send, and return status, bounded body and retry delay together.
    /// </summary>
    private async Task<ProjectSyncCloudHttpResult> SendAsync(
        HttpMethod method,
        string relativeRoute,
        ReadOnlyMemory<byte>? body,
        CancellationToken cancellationToken)
    {
        using var activity = _admission.TryEnter(
            out var admissionCancellation)
            ?? throw new OperationCanceledException(
                "Project Sync is paused by recording.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            admissionCancellation);
        var uri = new Uri(_origin, "api/v2/project-sync/" + relativeRoute);
        using var request = new HttpRequestMessage(method, uri);
        if (body is { } payload)
        {
            // The command is checked before any bytes are sent, and ToArray copies it into the
            // request content.
            ValidateFrozenCommand(payload.Span);
            request.Content = new ByteArrayContent(payload.ToArray());
            request.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/json");
        }
        using var response = await _control.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            linked.Token).ConfigureAwait(false);
        RejectRedirect(response);
        var status = (int)response.StatusCode;
        var responseBody = await ReadBoundedAsync(response, linked.Token)
            .ConfigureAwait(false);
        return new ProjectSyncCloudHttpResult(
            status,
            responseBody,
            RetryAfter(response));
    }

    private bool SameOrigin(Uri candidate) =>
        candidate.IsAbsoluteUri
        && candidate.Scheme == _origin.Scheme
        && candidate.Host.Equals(_origin.Host, StringComparison.OrdinalIgnoreCase)
        && candidate.Port == _origin.Port;

    private static string Id(Guid value) => ProjectSyncCloudWire.Id(value);

    /// <summary>
    /// A non-negative delta is used as is. A date is turned into time remaining from now and
    /// clamped at zero, so a date 30 seconds ahead gives about 30 seconds and a past date gives
    /// zero. With no header the result is null.
    /// </summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        if (header?.Delta is { } delta && delta >= TimeSpan.Zero)
        {
            return delta;
        }
        if (header?.Date is { } date)
        {
            var remaining = date - DateTimeOffset.UtcNow;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
        return null;
    }

    private static void ValidateFrozenCommand(ReadOnlySpan<byte> body)
    {
        // Empty bodies are rejected with the same message as oversized ones, so exactly 1,048,576
        // bytes is the largest accepted command.
        if (body.Length is > MaximumMetadataResponseBytes or 0)
        {
            throw new InvalidDataException("Cloud command exceeds the metadata limit.");
        }
        // Parsing is strict (no trailing commas or comments, depth up to 64); malformed JSON
        // surfaces as the parser's JsonException rather than InvalidDataException.
        using var document = JsonDocument.Parse(
            body.ToArray(),
            new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 64,
            });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Cloud command must be an object.");
        }
    }

    private static void RejectRedirect(HttpResponseMessage response)
    {
        var status = (int)response.StatusCode;
        // Every 3xx status throws, so callers never receive a redirect as an ordinary result.
        if (status >= 300
            && status < 400)
        {
            throw new InvalidDataException("Cloud sync HTTP redirect is forbidden.");
        }
    }

    /// <summary>
    /// Reads a whole response body into memory, up to the 1 MiB limit.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // A declared Content-Length over the cap fails before any bytes are read; the running
        // count below still guards bodies with no or a wrong header.
        if (response.Content.Headers.ContentLength is > MaximumMetadataResponseBytes)
        {
            throw new InvalidDataException(
                "Cloud metadata response exceeds the limit.");
        }
        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        while (true)
        {
            var count = await stream.ReadAsync(chunk, cancellationToken)
                .ConfigureAwait(false);
            if (count == 0)
            {
                break;
            }
            // The check runs before each 8192-byte write, so a body of exactly 1,048,576 bytes is
            // accepted and one byte more throws.
            if (buffer.Length + count > MaximumMetadataResponseBytes)
            {
                throw new InvalidDataException(
                    "Cloud metadata response exceeds the limit.");
            }
            buffer.Write(chunk, 0, count);
        }
        return buffer.ToArray();
    }

    public void Dispose()
    {
        _control.Dispose();
        _ticketBytes.Dispose();
    }
}

/// <summary>
/// HEAD is stored outside the portable package because replacing the package
/// also replaces its signed manifest. The object revision, generation and
/// opaque Cloud token are the compare-and-swap witness; the root authenticates
/// that the token names these exact package bytes.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(
    System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record ProjectSyncCloudBaseline
{
    /// <summary>
    /// Also serves as the JSON constructor, with unknown members rejected, so stored baselines pass
    /// the same checks on load. Rules: a non-empty revision, a generation and root length of at
    /// least 1, a non-blank head token of at most 128 characters with no control characters, and a
    /// lowercase SHA-256 root digest.
    /// </summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public ProjectSyncCloudBaseline(
        Guid revisionId,
        long headGeneration,
        string headToken,
        string rootSha256,
        long rootLength)
    {
        if (revisionId == Guid.Empty)
        {
            throw new ArgumentException(
                "Baseline revision cannot be empty.",
                nameof(revisionId));
        }
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(headGeneration);
        ArgumentException.ThrowIfNullOrWhiteSpace(headToken);
        if (headToken.Length > 128
            || headToken.Any(char.IsControl))
        {
            throw new ArgumentException(
                "Head token is not an opaque identifier.",
                nameof(headToken));
        }
        if (!ProjectSyncCloudWire.IsSha256(rootSha256))
        {
            throw new ArgumentException(
                "Baseline root must be lowercase SHA-256.",
                nameof(rootSha256));
        }
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rootLength);
        RevisionId = revisionId;
        HeadGeneration = headGeneration;
        HeadToken = headToken;
        RootSha256 = rootSha256;
        RootLength = rootLength;
    }

    public Guid RevisionId { get; }

    public long HeadGeneration { get; }

    public string HeadToken { get; }

    public string RootSha256 { get; }

    public long RootLength { get; }

    /// <summary>
    /// Copies the head's revision, generation, token and root digest and length, so a head that
    /// breaks any constructor rule throws here.
    /// </summary>
    internal static ProjectSyncCloudBaseline From(ProjectSyncCloudHead head)
    {
        ArgumentNullException.ThrowIfNull(head);
        return new ProjectSyncCloudBaseline(
            head.RevisionId,
            head.Generation,
            head.HeadToken,
            head.Root.Sha256,
            head.Root.Length);
    }
}
