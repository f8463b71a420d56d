using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// Serializes and deserializes projects using System.Text.Json
/// </summary>
public class ProjectSerializer
{
    private static readonly JsonSerializerOptions _defaultOptions = CreateDefaultJsonOptions();
    private static readonly JsonSerializerOptions _compactOptions = CreateCompactJsonOptions();
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly IElementSerializer? _elementSerializer;
    private readonly IProjectSnapshotProtector? _snapshotProtector;
    public ProjectSerializer(IElementSerializer? elementSerializer = null, bool writeIndented = true,
        IProjectSnapshotProtector? snapshotProtector = null)
    {
        // Both option sets are static and shared by every instance, so they must not be changed
        // after construction.
        _jsonOptions = writeIndented ? _defaultOptions : _compactOptions;
        _elementSerializer = elementSerializer;
        _snapshotProtector = snapshotProtector;
    }

    /// <summary>
    /// Serialize project to JSON string
    /// </summary>
    public virtual string SerializeToJson(CallaVia.Studio.Domain.Project.Project project)
    {
        if (project == null)
            throw new ArgumentNullException(nameof(project));

        try
        {
            // CreateSnapshot already protects and checks, so this path gets the same secret check
            // as the DTO overload.
            return JsonSerializer.Serialize(CreateSnapshot(project), _jsonOptions);
        }
        catch (JsonException ex)
        {
            throw new SerializationException($"Failed to serialize project '{project.Title}' to JSON", ex);
        }
    }

    /// <summary>
    /// Serialize a captured <see cref="ProjectDto"/> snapshot to JSON.
    /// This method does not access live project state.
    /// </summary>
    public virtual string SerializeToJson(ProjectDto dto)
    {
        if (dto == null)
            throw new ArgumentNullException(nameof(dto));

        try
        {
            return JsonSerializer.Serialize(ProtectSnapshot(dto), _jsonOptions);
        }
        catch (JsonException ex)
        {
            throw new SerializationException("Failed to serialize project DTO to JSON", ex);
        }
    }

    /// <summary>
    /// Captures a snapshot and protects it with the configured protector, if any.
    /// </summary>
    public virtual ProjectDto CreateSnapshot(CallaVia.Studio.Domain.Project.Project project)
        => ProtectSnapshot(CaptureSnapshot(project));

    /// <summary>
    /// Captures an unprotected snapshot of the project.
    /// </summary>
    public virtual ProjectDto CaptureSnapshot(CallaVia.Studio.Domain.Project.Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        return project.ToDto(elementSerializer: _elementSerializer);
    }

    /// <summary>
    /// Captures with an explicit cancellation token. Derived test doubles retain their existing
    /// overrides through the fallback below.
    /// </summary>
    public virtual ProjectDto CaptureSnapshotWithCancellation(
        CallaVia.Studio.Domain.Project.Project project,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Checked before capture starts, so a cancelled request does no capture work at all.
        cancellationToken.ThrowIfCancellationRequested();
        // Only the exact base type takes the cancellable path; a subclass that overrides
        // CaptureSnapshot keeps its own capture logic, so that override would be skipped if this
        // check were removed.
        return GetType() == typeof(ProjectSerializer)
            ? project.ToDtoWithCancellation(
                _elementSerializer,
                elementCancellationToken: cancellationToken)
            : CaptureSnapshot(project);
    }

    /// <summary>
    /// Writes an already-captured snapshot without accessing live project state.
    /// </summary>
    public virtual async Task SerializeSnapshotToStreamAsync(
        ProjectDto dto,
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(stream);

        // Protection and the secret check run before any byte is written, so a rejected snapshot
        // leaves the stream untouched.
        ProjectDto payload = ProtectSnapshot(dto);

        try
        {
            await JsonSerializer.SerializeAsync(stream, payload, _jsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            throw new SerializationException("Failed to serialize project DTO to stream", ex);
        }
    }

    private ProjectDto ProtectSnapshot(ProjectDto snapshot)
    {
        // With no protector the snapshot is only checked, never changed; the guard below still
        // applies.
        ProjectDto payload = _snapshotProtector is null
            ? snapshot
            : _snapshotProtector.ProtectSnapshot(snapshot);
        // Runs after the protector on every write path, so a protector that leaves an inline
        // secret makes the write throw rather than put it on disk.
        ProjectSnapshotSecretGuard.ThrowIfInlineSecretsRemain(payload);
        return payload;
    }

    /// <summary>
    /// Serialize project to stream asynchronously
    /// </summary>
    public virtual async Task SerializeToStreamAsync(CallaVia.Studio.Domain.Project.Project project, Stream stream,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(stream);

        // The project is captured once here; the stream write then works only on this snapshot and
        // does not touch live state.
        ProjectDto snapshot = CreateSnapshot(project);
        await SerializeSnapshotToStreamAsync(snapshot, stream, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deserialize project from JSON string
    /// </summary>
    public virtual ProjectDto DeserializeFromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new ArgumentException("JSON string cannot be null or empty", nameof(json));

        try
        {
            var dto = JsonSerializer.Deserialize<ProjectDto>(json, _jsonOptions);
            return dto ?? throw new SerializationException("Deserialization returned null object");
        }
        catch (JsonException ex)
        {
            // Runs only after parsing fails; it may throw its own, more specific error before the
            // generic one below.
            AnimationSerialization.ValidateFailedJsonCompatibility(json, _jsonOptions);
            throw new SerializationException($"Failed to deserialize JSON to project DTO: {ex.Message}", ex);
        }
        catch (Exception ex)
        {
            throw new SerializationException("Unexpected error during JSON deserialization", ex);
        }
    }

    /// <summary>
    /// Validate JSON structure for project format using lightweight JSON document validation
    /// </summary>
    public bool IsValidJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            // Use lightweight JSON document validation instead of full DTO deserialization
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = _jsonOptions.AllowTrailingCommas,
                CommentHandling = _jsonOptions.ReadCommentHandling
            });

            var root = document.RootElement;

            // Check for required project structure properties
            return root.TryGetProperty("version", out _) &&
                   root.TryGetProperty("title", out _) &&
                   root.TryGetProperty("slides", out _);
        }
        catch (JsonException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Get project version from JSON without full deserialization
    /// </summary>
    public string? GetVersionFromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            // Parsed with default options, so a file holding comments or trailing commas returns
            // null here even though it deserializes.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            if (root.TryGetProperty("version", out var versionElement))
                return versionElement.GetString();
        }
        catch (JsonException)
        {
            // Ignore parsing errors
        }

        return null;
    }

    /// <summary>
    /// Try to serialize project with result pattern
    /// </summary>
    public SerializationResult<string> TrySerializeToJson(CallaVia.Studio.Domain.Project.Project? project)
    {
        if (project == null)
            return SerializationResult<string>.Failure("Project cannot be null");

        try
        {
            var json = SerializeToJson(project);
            return SerializationResult<string>.Success(json);
        }
        catch (Exception ex)
        {
            return SerializationResult<string>.Failure(ex.Message, ex);
        }
    }

    /// <summary>
    /// Try to deserialize project with result pattern
    /// </summary>
    public SerializationResult<ProjectDto> TryDeserializeFromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return SerializationResult<ProjectDto>.Failure("JSON string cannot be null or empty");

        try
        {
            var dto = DeserializeFromJson(json);
            return SerializationResult<ProjectDto>.Success(dto);
        }
        catch (Exception ex)
        {
            return SerializationResult<ProjectDto>.Failure(ex.Message, ex);
        }
    }

    /// <summary>
    /// Creates the default JSON serialization options
    /// </summary>
    public static JsonSerializerOptions CreateDefaultJsonOptions()
    {
        return new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters =
            {
                new InferredTypeJsonConverter()
            }
        };
    }

    /// <summary>
    /// Creates compact JSON options for production use
    /// </summary>
    public static JsonSerializerOptions CreateCompactJsonOptions()
    {
        var options = CreateDefaultJsonOptions();
        // Identical to the defaults except for indentation, so both modes read the same files.
        options.WriteIndented = false;
        return options;
    }
}

/// <summary>
/// Exception thrown during serialization operations
/// </summary>
public class SerializationException : Exception
{
    public SerializationException(string message) : base(message)
    {
    }

    public SerializationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
