/*
 * Keeps an on-disk journal of outbound Cloud requests, one file per operation, so a request can be
 * sent again with identical bytes after a restart. ProjectSyncCloudCommand is an immutable record
 * whose constructor validates every instance, including ones rebuilt from JSON. Its Succeeded and
 * WithProblem methods return the next state as a new record. ProjectSyncCloudCommandStore admits a
 * command once, then moves it from Pending to Succeeded or records problem codes, rewriting the
 * file under its lock each time. Callers should admit before sending and use the returned command,
 * because a repeated admission yields the first stored body, not the new one.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>
/// One request-bound Cloud mutation journal entry.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ProjectSyncCloudCommand
{
    /// <summary>
    /// JSON deserialization also goes through this constructor, so a stored file that breaks any of
    /// these rules fails to load instead of producing an invalid command; the Disallow attribute
    /// likewise rejects files that carry unknown properties.
    /// </summary>
    [JsonConstructor]
    public ProjectSyncCloudCommand(
        Guid operationId,
        string kind,
        long authorityEpoch,
        ProjectSyncCloudCommandRoute route,
        Guid? projectId,
        Guid? targetId,
        byte[] body,
        ProjectSyncCloudCommandState state = ProjectSyncCloudCommandState.Pending,
        byte[]? result = null,
        string? lastProblemCode = null)
    {
        if (operationId == Guid.Empty) throw new ArgumentException("Cloud command identity cannot be empty.", nameof(operationId));
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        // Zero is a valid epoch; only negative values are rejected.
        ArgumentOutOfRangeException.ThrowIfNegative(authorityEpoch);
        ArgumentNullException.ThrowIfNull(body);
        if (body.Length == 0) throw new ArgumentException("Cloud command body cannot be empty.", nameof(body));
        // A Succeeded command with no result bytes would have nothing to return on replay, so that
        // pairing is refused; other states may carry a result or not.
        if (state == ProjectSyncCloudCommandState.Succeeded && result is null)
            throw new InvalidDataException("A succeeded Cloud command must keep its result.");

        OperationId = operationId;
        Kind = kind;
        AuthorityEpoch = authorityEpoch;
        Route = route;
        ProjectId = projectId;
        TargetId = targetId;
        // The array reference is kept as given, and record equality compares arrays by reference,
        // which is why request comparison uses the byte-wise check in SameRequest.
        Body = body;
        State = state;
        Result = result;
        LastProblemCode = lastProblemCode;
    }

    /// <summary>Stable cross-path/process identity.</summary>
    public Guid OperationId { get; }
    public string Kind { get; }
    public long AuthorityEpoch { get; }
    public ProjectSyncCloudCommandRoute Route { get; }
    public Guid? ProjectId { get; }
    public Guid? TargetId { get; }
    /// <summary>The exact serialized request body.</summary>
    public byte[] Body { get; }
    public ProjectSyncCloudCommandState State { get; }
    /// <summary>Raw result bytes, kept once the command succeeds.</summary>
    public byte[]? Result { get; }

    /// <summary>Latest problem code recorded while the command remains pending.</summary>
    public string? LastProblemCode { get; }

    /// <summary>
    /// True when the route matches and both request bodies are byte-for-byte equal.
    /// </summary>
    internal bool SameRequest(ProjectSyncCloudCommand other)
        => SameRoute(other) && Body.AsSpan().SequenceEqual(other.Body);

    /// <summary>
    /// Routing identity ignores the body. Admitting the same ID with another
    /// route throws instead.
    /// </summary>
    internal bool SameRoute(ProjectSyncCloudCommand other) => other.OperationId == OperationId
        && other.Kind == Kind
        && other.AuthorityEpoch == AuthorityEpoch
        && other.Route == Route
        && other.ProjectId == ProjectId
        && other.TargetId == TargetId;

    /// <summary>
    /// LastProblemCode is not passed on and defaults to null, so success clears any recorded
    /// problem.
    /// </summary>
    internal ProjectSyncCloudCommand Succeeded(byte[] result) => new(
        OperationId,
        Kind,
        AuthorityEpoch,
        Route,
        ProjectId,
        TargetId,
        Body,
        ProjectSyncCloudCommandState.Succeeded,
        result);

    /// <summary>
    /// State and Result are copied unchanged; the store only calls this on pending commands.
    /// </summary>
    internal ProjectSyncCloudCommand WithProblem(string code) => new(
        OperationId,
        Kind,
        AuthorityEpoch,
        Route,
        ProjectId,
        TargetId,
        Body,
        State,
        Result,
        code);
}

/// <summary>
/// File journal of Cloud commands, one JSON file per operation ID.
/// Recovery replays the same stored request.
/// </summary>
internal sealed class ProjectSyncCloudCommandStore
{
    private readonly string _root;
    private readonly System.Text.Json.JsonSerializerOptions _json = ProjectSyncAtomicFile.CreateJsonOptions();
    /// <summary>
    /// Serializes every read and write made through this instance; it does not coordinate with
    /// other store instances on the same directory.
    /// </summary>
    private readonly object _gate = new();

    internal ProjectSyncCloudCommandStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = Path.GetFullPath(root);
        Directory.CreateDirectory(_root);
        // Refuses a directory that is a symlink or junction, so journal files are not written
        // through a link to another location.
        if ((File.GetAttributes(_root) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Cloud command journal cannot be a reparse point.");
    }

    internal ProjectSyncCloudCommand Admit(ProjectSyncCloudCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        lock (_gate)
        {
            var path = PathFor(command.OperationId);
            if (File.Exists(path))
            {
                var existing = Load(command.OperationId);
                // Reusing an ID with a different kind, epoch, route, project or target throws.
                // Same routing with a different body only logs a warning and returns the stored
                // command. For example, if a rebuilt body for a known operation differs by one
                // byte, the caller gets back the first body.
                if (!existing.SameRoute(command))
                    throw new InvalidDataException("A Cloud operation ID cannot be reused for another operation.");
                if (!existing.SameRequest(command))
                    CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                        nameof(ProjectSyncCloudCommandStore),
                        $"event=command_replay_stored op={command.OperationId:N} kind={command.Kind} " +
                        "reason=rebuilt_body_differs outcome=stored_bytes_replayed");
                // The first stored body is the one replayed.
                return existing;
            }
            // A new ID is written as given and the same instance is returned.
            ProjectSyncAtomicFile.Write(path, command, _json);
            return command;
        }
    }

    internal ProjectSyncCloudCommand MarkSucceeded(Guid operationId, byte[] result)
    {
        ArgumentNullException.ThrowIfNull(result);
        lock (_gate)
        {
            var existing = Load(operationId);
            // A second success keeps the first result; the new bytes are ignored and nothing is
            // written.
            if (existing.State == ProjectSyncCloudCommandState.Succeeded) return existing;
            var completed = existing.Succeeded(result);
            ProjectSyncAtomicFile.Write(PathFor(operationId), completed, _json);
            return completed;
        }
    }

    internal void RecordProblem(Guid operationId, string code)
    {
        lock (_gate)
        {
            var command = Load(operationId);
            // Problem codes are only recorded while Pending, and a repeat of the current code
            // skips the rewrite.
            if (command.State != ProjectSyncCloudCommandState.Pending || command.LastProblemCode == code)
                return;
            ProjectSyncAtomicFile.Write(PathFor(operationId), command.WithProblem(code), _json);
        }
    }

    internal ProjectSyncCloudCommand? TryLoad(Guid operationId)
    {
        lock (_gate)
            return File.Exists(PathFor(operationId)) ? Load(operationId) : null;
    }

    /// <summary>
    /// Deletes files in any state; Distinct makes each ID's file a single delete target.
    /// </summary>
    internal void Discard(params IEnumerable<Guid> operationIds)
    {
        lock (_gate)
            foreach (var operationId in operationIds.Distinct())
                ProjectSyncAtomicFile.TryDelete(PathFor(operationId));
    }

    internal void Forget(params IEnumerable<Guid> operationIds)
    {
        lock (_gate)
            foreach (var operationId in operationIds.Distinct())
            {
                var path = PathFor(operationId);
                // Only succeeded commands are removed, so pending ones stay available for replay;
                // IDs with no file are skipped.
                if (File.Exists(path) && Load(operationId).State == ProjectSyncCloudCommandState.Succeeded)
                    ProjectSyncAtomicFile.TryDelete(path);
            }
    }

    /// <summary>
    /// Built on All, so one unreadable file makes this throw as well.
    /// </summary>
    internal IReadOnlyList<ProjectSyncCloudCommand> Pending()
        => All().Where(command => command.State == ProjectSyncCloudCommandState.Pending).ToArray();

    internal IReadOnlyList<ProjectSyncCloudCommand> All()
    {
        // Ordinal order of the hex file names sorts by ID, not by admission time.
        lock (_gate)
            return Directory.GetFiles(_root, "*.command.json", SearchOption.TopDirectoryOnly)
                .Order(StringComparer.Ordinal)
                .Select(path => Load(ParseId(path)))
                .ToArray();
    }

    private ProjectSyncCloudCommand Load(Guid operationId)
    {
        var command = ProjectSyncAtomicFile.Read<ProjectSyncCloudCommand>(PathFor(operationId), _json);
        // Rejects a file whose stored ID differs from the ID in its name, for instance a journal
        // file copied under another name.
        if (command.OperationId != operationId)
            throw new InvalidDataException("Cloud command identity does not match its journal path.");
        return command;
    }

    private string PathFor(Guid operationId)
    {
        if (operationId == Guid.Empty) throw new ArgumentException("Cloud command identity cannot be empty.", nameof(operationId));
        // The "N" format is 32 hex digits without hyphens, giving names of 32 hex digits plus
        // ".command.json".
        return Path.Combine(_root, operationId.ToString("N") + ".command.json");
    }

    private static Guid ParseId(string path)
    {
        var fileName = Path.GetFileName(path);
        // The suffix is 13 characters, so a 45-character file name leaves the 32-digit ID. Any
        // file that matches the glob but lacks a valid ID throws, which makes All and Pending
        // fail.
        var suffixLength = ".command.json".Length;
        var identity = fileName[..^suffixLength];
        return Guid.TryParseExact(identity, "N", out var parsed) ? parsed
            : throw new InvalidDataException("Cloud command journal path has an invalid identity.");
    }
}
