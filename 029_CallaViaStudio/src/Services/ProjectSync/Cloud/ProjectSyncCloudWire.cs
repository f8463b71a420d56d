/*
 * Builds the JSON request bodies for the Cloud project-sync calls and turns the Cloud's JSON
 * replies into typed results. Each builder checks its arguments, then passes a lambda to Write,
 * which wraps it in one compact JSON object. Shared helpers emit the
 * kind/operationId/authorityEpoch header, the project binding, the Home and object references,
 * writing GUIDs as hyphenated strings and counters as decimal strings. The reply parsers first
 * require a JSON object, then pull fields through Required and Nullable helpers that throw
 * ProjectSyncCloudProtocolException on a missing or malformed value. ParseDocument and
 * ParseProblem turn raw bytes into a document or an error description using the strict Options,
 * and the class keeps no other state.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>
/// Strict, camelCase JSON mapping for the Cloud project-sync contract. Unknown properties are ignored
/// and unknown Home kinds or commit outcomes fail closed.
/// </summary>
internal static class ProjectSyncCloudWire
{
    /// <summary>
    /// Shared by ParseDocument and ParseProblem: comments and trailing commas make the parse fail,
    /// and nesting deeper than 64 levels is rejected, so such a body surfaces as a JsonException.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 64
    };

    /// <summary>
    /// Request body for prepare_bootstrap: the header, Home, the root reference, a non-empty object
    /// inventory and the client replica key, with replicaKind fixed to "desktop". An empty GUID, a
    /// negative epoch, a bad digest or a non-positive object length throws an ArgumentException
    /// before any bytes are returned. The kind written here is one of the two prepareKind values
    /// that ResumeAdmission and UploadTicket accept.
    /// </summary>
    internal static byte[] Bootstrap(
        Guid operationId,
        long authorityEpoch,
        ProjectSyncCloudHome home,
        ProjectSyncCloudObjectRef root,
        IReadOnlyList<ProjectSyncCloudObjectRef> objects,
        Guid clientReplicaKey) =>
        Write(writer =>
        {
            Header(writer, "prepare_bootstrap", operationId, authorityEpoch);
            WriteHome(writer, home);
            WriteObjectRef(writer, "root", root);
            WriteObjects(writer, objects);
            writer.WriteString("clientReplicaKey", Id(clientReplicaKey));
            writer.WriteString("replicaKind", "desktop");
        });

    internal static byte[] CreateProject(
        Guid operationId,
        long authorityEpoch,
        ProjectSyncCloudHome home,
        string title,
        Guid candidateId,
        ProjectSyncCloudObjectRef root,
        Guid clientReplicaKey,
        Guid bootstrapOperationId)
    {
        // Title checks run before any JSON is written. The limit counts UTF-16 characters, so a
        // 1024-character title passes and a 1025-character one throws ArgumentOutOfRangeException.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        if (title.Length > 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(title));
        }

        return Write(writer =>
        {
            Header(writer, "create_project", operationId, authorityEpoch);
            WriteHome(writer, home);
            writer.WriteString("title", title);
            writer.WriteString("candidateId", Id(candidateId));
            WriteObjectRef(writer, "root", root);
            writer.WriteString("clientReplicaKey", Id(clientReplicaKey));
            writer.WriteString("bootstrapOperationId", Id(bootstrapOperationId));
            writer.WriteString("replicaKind", "desktop");
        });
    }

    internal static byte[] CreateReplica(
        Guid operationId,
        long authorityEpoch,
        Guid projectId,
        Guid clientReplicaKey,
        Guid baseRevisionId) =>
        Write(writer =>
        {
            Header(writer, "create_replica", operationId, authorityEpoch);
            writer.WriteString("projectId", Id(projectId));
            writer.WriteString("clientReplicaKey", Id(clientReplicaKey));
            writer.WriteString("replicaKind", "desktop");
            // Every replica created here uses "same_head", and candidateId is written as an
            // explicit JSON null rather than omitted.
            writer.WriteString("linkMode", "same_head");
            writer.WriteString("baseRevisionId", Id(baseRevisionId));
            writer.WriteNull("candidateId");
        });

    internal static byte[] Prepare(
        Guid operationId,
        long authorityEpoch,
        Guid projectId,
        Guid replicaId,
        long bindingEpoch,
        ProjectSyncCloudHome home,
        Guid candidateId,
        string expectedHeadToken,
        ProjectSyncCloudObjectRef root,
        IReadOnlyList<ProjectSyncCloudObjectRef> objects)
    {
        // Only the head token is checked here. The identities, binding epoch, Home and objects are
        // validated inside the writer lambda as each field is emitted.
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedHeadToken);
        return Write(writer =>
        {
            Header(writer, "prepare", operationId, authorityEpoch);
            Binding(writer, projectId, replicaId, bindingEpoch);
            WriteHome(writer, home);
            writer.WriteString("candidateId", Id(candidateId));
            writer.WriteString("expectedHeadToken", expectedHeadToken);
            WriteObjectRef(writer, "root", root);
            WriteObjects(writer, objects);
            // In this builder workingRef is always null and cloudSources is always an empty array,
            // matching ParsePrepared, which rejects a reply carrying a workingRef or a non-empty
            // cloudSources.
            writer.WriteNull("workingRef");
            writer.WriteStartArray("cloudSources");
            writer.WriteEndArray();
        });
    }

    internal static byte[] ResumeAdmission(
        Guid operationId,
        long authorityEpoch,
        Guid candidateId,
        string prepareKind,
        Guid prepareOperationId,
        Guid expectedRetentionId)
    {
        // prepareKind must be one of the two header kinds written by Prepare and Bootstrap.
        // Anything else, null included, throws ArgumentOutOfRangeException.
        ValidatePrepareKind(prepareKind);
        return Write(writer =>
        {
            Header(writer, "resume_admission", operationId, authorityEpoch);
            writer.WriteString("candidateId", Id(candidateId));
            writer.WriteString("prepareKind", prepareKind);
            writer.WriteString("prepareOperationId", Id(prepareOperationId));
            writer.WriteString("expectedRetentionId", Id(expectedRetentionId));
            writer.WriteNull("workingRef");
        });
    }

    internal static byte[] CancelCandidate(
        Guid operationId,
        long authorityEpoch,
        Guid projectId,
        Guid replicaId,
        long bindingEpoch,
        Guid candidateId,
        Guid prepareOperationId,
        Guid retentionId,
        Guid? commitOperationId) =>
        Write(writer =>
        {
            Header(writer, "cancel_candidate", operationId, authorityEpoch);
            Binding(writer, projectId, replicaId, bindingEpoch);
            writer.WriteString("candidateId", Id(candidateId));
            writer.WriteString("prepareOperationId", Id(prepareOperationId));
            writer.WriteString("retentionId", Id(retentionId));
            // A missing commit operation is written as an explicit null, so the property is
            // present in every cancel body.
            if (commitOperationId is { } commit)
            {
                writer.WriteString("commitOperationId", Id(commit));
            }
            else
            {
                writer.WriteNull("commitOperationId");
            }

            writer.WriteNull("workingRef");
        });

    /// <summary>
    /// Unlike the other builders, this body has no kind or operationId header. Only the authority
    /// epoch is written, still as a decimal string through Counter.
    /// </summary>
    internal static byte[] UploadTicket(
        long authorityEpoch,
        Guid prepareOperationId,
        string prepareKind,
        Guid candidateId,
        Guid uploadId)
    {
        ValidatePrepareKind(prepareKind);
        return Write(writer =>
        {
            writer.WriteString("authorityEpoch", Counter(authorityEpoch));
            writer.WriteString("prepareOperationId", Id(prepareOperationId));
            writer.WriteString("prepareKind", prepareKind);
            writer.WriteString("candidateId", Id(candidateId));
            writer.WriteString("uploadId", Id(uploadId));
        });
    }

    internal static byte[] CompleteUpload(
        Guid operationId,
        long authorityEpoch,
        Guid candidateId,
        Guid uploadId,
        ProjectSyncCloudObjectRef objectRef)
    {
        ArgumentNullException.ThrowIfNull(objectRef);
        return Write(writer =>
        {
            Header(writer, "complete_upload", operationId, authorityEpoch);
            writer.WriteString("candidateId", Id(candidateId));
            writer.WriteString("uploadId", Id(uploadId));
            // Only the digest and the length are sent here, the length as a JSON number rather
            // than a counter string, and the media type is left out of this body.
            writer.WriteString("sha256", ValidateSha256(objectRef.Sha256));
            writer.WriteNumber("length", objectRef.Length);
        });
    }

    internal static byte[] Commit(
        Guid operationId,
        long authorityEpoch,
        Guid projectId,
        Guid replicaId,
        long bindingEpoch,
        Guid candidateId,
        string expectedHeadToken,
        ProjectSyncCloudObjectRef root,
        Guid retentionId)
    {
        // The header kind pairs with ParseCommit, whose reply outcome is either published or
        // conflict_retained. Binding requires the binding epoch to be positive.
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedHeadToken);
        return Write(writer =>
        {
            Header(writer, "commit_or_create_conflict", operationId, authorityEpoch);
            Binding(writer, projectId, replicaId, bindingEpoch);
            writer.WriteString("candidateId", Id(candidateId));
            writer.WriteString("expectedHeadToken", expectedHeadToken);
            WriteObjectRef(writer, "root", root);
            writer.WriteString("retentionId", Id(retentionId));
            writer.WriteNull("workingRef");
        });
    }

    internal static byte[] Ack(
        Guid operationId,
        long authorityEpoch,
        Guid projectId,
        Guid replicaId,
        long bindingEpoch,
        Guid appliedRevisionId,
        long appliedHeadGeneration) =>
        Write(writer =>
        {
            Header(writer, "ack_applied", operationId, authorityEpoch);
            Binding(writer, projectId, replicaId, bindingEpoch);
            writer.WriteString("appliedRevisionId", Id(appliedRevisionId));
            // The generation goes out as a counter string, so zero is accepted and a negative
            // value throws.
            writer.WriteString("appliedHeadGeneration", Counter(appliedHeadGeneration));
        });

    internal static byte[] Resolve(
        Guid operationId,
        long authorityEpoch,
        Guid projectId,
        Guid replicaId,
        long bindingEpoch,
        Guid conflictId,
        long expectedConflictEpoch,
        string expectedHeadToken,
        Guid selectedSlotId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedHeadToken);
        return Write(writer =>
        {
            Header(writer, "resolve_conflict", operationId, authorityEpoch);
            Binding(writer, projectId, replicaId, bindingEpoch);
            writer.WriteString("conflictId", Id(conflictId));
            // The conflict epoch travels as a decimal string: it must not be negative, but zero is
            // allowed, unlike bindingEpoch.
            writer.WriteString("expectedConflictEpoch", Counter(expectedConflictEpoch));
            writer.WriteString("expectedHeadToken", expectedHeadToken);
            writer.WriteString("selectedSlotId", Id(selectedSlotId));
        });
    }

    internal static byte[] Unlink(
        Guid operationId,
        long authorityEpoch,
        Guid projectId,
        Guid replicaId,
        long bindingEpoch) =>
        Write(writer =>
        {
            Header(writer, "unlink_replica", operationId, authorityEpoch);
            Binding(writer, projectId, replicaId, bindingEpoch);
        });

    /// <summary>
    /// Unlike ParseStatus, this enforces no protocol version value. securityPolicyVersion is a
    /// plain JSON integer, negatives included, while authorityEpoch must be a canonical decimal
    /// string.
    /// </summary>
    internal static ProjectSyncCloudCapabilities ParseCapabilities(JsonElement root)
    {
        RequireObject(root);
        return new ProjectSyncCloudCapabilities(
            RequiredString(root, "protocolVersion"),
            RequiredString(root, "formatVersion"),
            RequiredInt32(root, "securityPolicyVersion"),
            RequiredCounter(root, "authorityEpoch"),
            RequiredString(root, "contractHash"),
            RequiredArray(root, "requiredCapabilities").Select(item =>
            {
                // Each entry must be a JSON string, and an empty string passes because only the
                // value kind is checked. ToArray materializes the whole array, so the first
                // non-string throws before the record is built.
                if (item.ValueKind != JsonValueKind.String)
                {
                    throw Protocol("Capability names must be strings.");
                }

                return item.GetString()!;
            }).ToArray());
    }

    internal static ProjectSyncCloudStatus ParseStatus(JsonElement root)
    {
        RequireObject(root);
        // The version match is an exact text comparison: "2.0" passes, while "2" or "2.0.0"
        // throws.
        if (RequiredString(root, "protocolVersion") != "2.0")
        {
            throw Protocol("Cloud status protocol version is not supported.");
        }

        var projectId = RequiredGuid(root, "projectId");
        var authorityEpoch = RequiredCounter(root, "authorityEpoch");
        var home = ParseHome(RequiredProperty(root, "home"));
        var state = RequiredString(root, "state");
        var head = ParseHead(RequiredProperty(root, "head"));
        var accessVersion = RequiredCounter(root, "accessVersion");
        // replica and conflict are optional. Absent or JSON null gives null, but a present value
        // of any kind other than object throws through NullableObject.
        var replica = NullableObject(root, "replica") is { } replicaValue
            ? ParseBinding(replicaValue)
            : null;
        var conflict = NullableObject(root, "conflict") is { } conflictValue
            ? ParseConflict(conflictValue)
            : null;
        return new ProjectSyncCloudStatus(projectId, authorityEpoch, home, state, head, accessVersion, replica, conflict);
    }

    internal static ProjectSyncCloudHead ParseHead(JsonElement head)
    {
        RequireObject(head);
        return new ProjectSyncCloudHead(
            RequiredGuid(head, "revisionId"),
            ParseObjectRef(RequiredProperty(head, "root")),
            RequiredCounter(head, "generation"),
            RequiredString(head, "headToken"));
    }

    internal static ProjectSyncCloudBinding ParseBinding(JsonElement binding)
    {
        RequireObject(binding);
        return new ProjectSyncCloudBinding(
            RequiredGuid(binding, "replicaId"),
            RequiredGuid(binding, "clientReplicaKey"),
            RequiredCounter(binding, "bindingEpoch"),
            RequiredString(binding, "state"),
            NullableGuid(binding, "lastAppliedRevisionId"),
            RequiredCounter(binding, "lastAcknowledgedGeneration"));
    }

    internal static ProjectSyncCloudConflict ParseConflict(JsonElement conflict)
    {
        RequireObject(conflict);
        // Slots are parsed and checked before the conflict's own conflictId, epoch and base
        // revision are read, so a bad slot is reported first.
        var slots = RequiredArray(conflict, "slots").Select(slot =>
        {
            RequireObject(slot);
            return new ProjectSyncCloudConflictSlot(
                RequiredGuid(slot, "slotId"),
                RequiredGuid(slot, "revisionId"),
                ParseObjectRef(RequiredProperty(slot, "root")),
                RequiredGuid(slot, "replicaId"),
                RequiredBoolean(slot, "isHead"));
        }).ToArray();

        // A valid conflict has at least two slots, exactly one with isHead true, and distinct slot
        // IDs. For example, three slots marked true, false, false with unique IDs pass, while two
        // slots both marked head, or two sharing an ID, throw.
        if (slots.Length < 2 ||
            slots.Count(slot => slot.IsHead) != 1 ||
            slots.Select(slot => slot.SlotId).Distinct().Count() != slots.Length)
        {
            throw Protocol("Cloud conflict must retain one head and at least one alternative.");
        }

        return new ProjectSyncCloudConflict(
            RequiredGuid(conflict, "conflictId"),
            RequiredCounter(conflict, "conflictEpoch"),
            RequiredGuid(conflict, "baseRevisionId"),
            slots);
    }

    internal static ProjectSyncCloudPrepared ParsePrepared(JsonElement prepared)
    {
        RequireObject(prepared);
        // && binds tighter than ||, so this rejects a non-null workingRef, or a cloudSources
        // property that is present but not an empty array. An absent cloudSources passes. A
        // workingRef that is neither null nor an object throws from NullableObject with the
        // generic object message.
        if (NullableObject(prepared, "workingRef") is not null ||
            prepared.TryGetProperty("cloudSources", out var cloudSources) &&
            (cloudSources.ValueKind != JsonValueKind.Array || cloudSources.GetArrayLength() != 0))
        {
            throw Protocol("Desktop candidates must not reference Cloud-managed working sources.");
        }

        return new ProjectSyncCloudPrepared(
            RequiredGuid(prepared, "operationId"),
            RequiredGuid(prepared, "candidateId"),
            RequiredGuid(prepared, "retentionId"),
            RequiredTimestamp(prepared, "leaseExpiresAt"),
            RequiredString(prepared, "state"),
            RequiredArray(prepared, "missingObjects").Select(ParseObjectRef).ToArray(),
            RequiredArray(prepared, "uploadSessions").Select(ParseUploadSession).ToArray());
    }

    internal static ProjectSyncCloudUploadSession ParseUploadSession(JsonElement session)
    {
        RequireObject(session);
        return new ProjectSyncCloudUploadSession(
            RequiredGuid(session, "uploadId"),
            RequiredGuid(session, "candidateId"),
            ParseObjectRef(RequiredProperty(session, "object")),
            RequiredInt64(session, "offset"),
            RequiredString(session, "state"));
    }

    internal static ProjectSyncCloudBootstrapResult ParseBootstrap(JsonElement root)
    {
        RequireObject(root);
        // The nested prepared element goes through the same workingRef and cloudSources checks as
        // a standalone prepare reply.
        return new ProjectSyncCloudBootstrapResult(
            RequiredGuid(root, "projectId"),
            RequiredGuid(root, "replicaId"),
            RequiredCounter(root, "bindingEpoch"),
            ParsePrepared(RequiredProperty(root, "prepared")));
    }

    internal static ProjectSyncCloudCreateResult ParseCreate(JsonElement root)
    {
        RequireObject(root);
        return new ProjectSyncCloudCreateResult(
            ParseStatus(RequiredProperty(root, "status")),
            ParseBinding(RequiredProperty(root, "binding")));
    }

    internal static ProjectSyncCloudCommitResult ParseCommit(JsonElement root)
    {
        RequireObject(root);
        var outcome = RequiredString(root, "outcome");
        // The outcome set is closed: any string other than the two known values throws instead of
        // being passed on.
        if (outcome is not ("published" or "conflict_retained"))
        {
            throw Protocol("Unknown Cloud commit outcome.");
        }

        return new ProjectSyncCloudCommitResult(
            outcome,
            RequiredGuid(root, "candidateRevisionId"),
            ParseStatus(RequiredProperty(root, "status")));
    }

    internal static ProjectSyncCloudResolveResult ParseResolve(JsonElement root)
    {
        RequireObject(root);
        return new ProjectSyncCloudResolveResult(
            RequiredGuid(root, "selectedSlotId"),
            ParseStatus(RequiredProperty(root, "status")));
    }

    internal static ProjectSyncCloudUploadTicket ParseTicket(JsonElement root)
    {
        RequireObject(root);
        var uploadUrl = RequiredString(root, "uploadUrl");
        // A relative URL fails the absolute check and throws.
        if (!Uri.TryCreate(uploadUrl, UriKind.Absolute, out var uploadUri))
        {
            throw Protocol("Cloud upload URL must be absolute.");
        }

        var chunk = RequiredInt64(root, "maxChunkBytes");
        // The allowed range is 1 through 67108864 bytes (64 × 1024 × 1024). The upper bound keeps
        // the later cast to int within range, so 0 and 67108865 both throw.
        if (chunk is <= 0 or > 67108864)
        {
            throw Protocol("Cloud upload chunk limit is out of range.");
        }

        return new ProjectSyncCloudUploadTicket(
            uploadUri,
            RequiredString(root, "ticket"),
            RequiredInt64(root, "offset"),
            (int)chunk,
            RequiredTimestamp(root, "expiresAt"));
    }

    internal static ProjectSyncCloudChunkAck ParseChunkAck(JsonElement root)
    {
        RequireObject(root);
        return new ProjectSyncCloudChunkAck(RequiredInt64(root, "offset"));
    }

    internal static ProjectSyncCloudAccessProjection ParseAccess(JsonElement root)
    {
        RequireObject(root);
        // The permission flags sit in a nested effective object, which must itself be an object.
        // projectId and accessVersion come from the outer level.
        var effective = RequiredProperty(root, "effective");
        RequireObject(effective);
        return new ProjectSyncCloudAccessProjection(
            RequiredGuid(root, "projectId"),
            RequiredCounter(root, "accessVersion"),
            RequiredString(effective, "role"),
            RequiredBoolean(effective, "canRead"),
            RequiredBoolean(effective, "canEdit"),
            RequiredBoolean(effective, "canExport"),
            RequiredBoolean(effective, "canOpenInApp"),
            RequiredBoolean(effective, "canManageAccess"),
            RequiredBoolean(effective, "canDeleteProject"));
    }

    internal static ProjectSyncCloudLibraryPage ParseLibrary(JsonElement root)
    {
        RequireObject(root);
        return new ProjectSyncCloudLibraryPage(
            RequiredArray(root, "projects").Select(item =>
            {
                RequireObject(item);
                return new ProjectSyncCloudLibraryItem(
                    RequiredGuid(item, "projectId"),
                    RequiredString(item, "title"),
                    ParseHome(RequiredProperty(item, "home")),
                    ParseHead(RequiredProperty(item, "head")),
                    RequiredCounter(item, "accessVersion"),
                    RequiredString(item, "role"),
                    RequiredBoolean(item, "canEdit"),
                    RequiredTimestamp(item, "updatedAt"));
            }).ToArray(),
            NullableGuid(root, "nextCursor"));
    }

    internal static ProjectSyncCloudReceipt ParseReceipt(JsonElement root)
    {
        RequireObject(root);
        var state = RequiredString(root, "state");
        // result counts only when it is a JSON object, so an array or null is treated as missing.
        // Clone copies the element so that it stays usable after the caller disposes the
        // JsonDocument it came from.
        var result = root.TryGetProperty("result", out var resultValue) &&
                     resultValue.ValueKind == JsonValueKind.Object
            ? (JsonElement?)resultValue.Clone()
            : null;
        // Only the "succeeded" state requires a result. For example, {"state":"succeeded"} without
        // a result object throws, while other states may omit it.
        if (state == "succeeded" && result is null)
        {
            throw Protocol("A succeeded Cloud receipt must carry its result.");
        }

        return new ProjectSyncCloudReceipt(
            RequiredGuid(root, "operationId"),
            RequiredString(root, "kind"),
            state,
            result);
    }

    internal static ProjectSyncCloudProblem ParseProblem(
        int status,
        ReadOnlySpan<byte> body,
        TimeSpan? retryAfter)
    {
        // These defaults stand when the body offers nothing better. 401, 403 and 404 get named
        // codes, and any other status becomes "http_" plus the number, e.g. 500 gives "http_500".
        var code = status switch
        {
            401 => "invalid_identity",
            403 => "access_denied",
            404 => "not_found",
            _ => "http_" + status.ToString(CultureInfo.InvariantCulture)
        };
        // 429, 502, 503 and 504 default to retryable. A boolean retryable in the body overrides
        // this either way.
        var retryable = status is 429 or 502 or 503 or 504;
        string? currentVersion = null;
        long? currentUploadOffset = null;

        try
        {
            // The span is copied into an array because the parsed document keeps referring to its
            // input buffer. The strict Options apply here too.
            using var document = JsonDocument.Parse(body.ToArray(), Options);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // The body's code replaces the default only if it passes IsMachineCode. For
                // example, status 503 with {"code":"Slow Down"} keeps "http_503" because of the
                // space and capitals, while {"code":"quota_exceeded"} replaces it.
                if (root.TryGetProperty("code", out var codeValue) &&
                    codeValue.ValueKind == JsonValueKind.String &&
                    IsMachineCode(codeValue.GetString()))
                {
                    code = codeValue.GetString()!;
                }

                if (root.TryGetProperty("retryable", out var retryableValue) &&
                    retryableValue.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    retryable = retryableValue.GetBoolean();
                }

                // currentVersion is kept as text, and only when it is a canonical counter string;
                // a numeric JSON value is ignored.
                if (root.TryGetProperty("currentVersion", out var versionValue) &&
                    versionValue.ValueKind == JsonValueKind.String &&
                    IsCounter(versionValue.GetString()))
                {
                    currentVersion = versionValue.GetString();
                }

                // currentUploadOffset, in contrast, must be a JSON number that fits in long and is
                // not negative.
                if (root.TryGetProperty("currentUploadOffset", out var offsetValue) &&
                    offsetValue.ValueKind == JsonValueKind.Number &&
                    offsetValue.TryGetInt64(out var offset) &&
                    offset >= 0)
                {
                    currentUploadOffset = offset;
                }
            }
        }
        catch (JsonException)
        {
            // A non-JSON error body is still a complete HTTP outcome. Never expose raw body bytes in the UI.
        }

        return new ProjectSyncCloudProblem(
            status,
            code,
            retryable,
            currentVersion,
            currentUploadOffset,
            retryAfter);
    }

    /// <summary>
    /// The caller owns the returned JsonDocument and must dispose it. Malformed input becomes a
    /// protocol exception whose message names only the exception type, so no part of the body is
    /// echoed.
    /// </summary>
    internal static JsonDocument ParseDocument(ReadOnlySpan<byte> body)
    {
        try
        {
            return JsonDocument.Parse(body.ToArray(), Options);
        }
        catch (JsonException exception)
        {
            throw new ProjectSyncCloudProtocolException(
                "Cloud returned malformed JSON: " + exception.GetType().Name);
        }
    }

    internal static ProjectSyncCloudHome ParseHome(JsonElement home)
    {
        RequireObject(home);
        // Only "personal" and "organization" are accepted. An organization Home also requires a
        // non-empty ownerId, and any other kind throws.
        return RequiredString(home, "kind") switch
        {
            "personal" => ProjectSyncCloudHome.Personal,
            "organization" => ProjectSyncCloudHome.Organization(
                RequiredString(home, "ownerId")),
            _ => throw Protocol("Unknown Cloud Home kind.")
        };
    }

    internal static ProjectSyncCloudObjectRef ParseObjectRef(JsonElement value)
    {
        RequireObject(value);
        var sha256 = RequiredString(value, "sha256");
        // Digests must be 64 lowercase hex characters; uppercase hex is rejected rather than
        // normalized.
        if (!IsSha256(sha256))
        {
            throw Protocol("Cloud object digest must be lowercase SHA-256.");
        }

        // Zero length is accepted when reading, whereas WriteObjectRefValue requires a positive
        // length when writing.
        var length = RequiredInt64(value, "length");
        if (length < 0)
        {
            throw Protocol("Cloud object length must not be negative.");
        }

        return new ProjectSyncCloudObjectRef(sha256, length, RequiredString(value, "mediaType"));
    }

    /// <summary>
    /// Counters go on the wire as decimal strings in invariant culture, e.g. 42 becomes "42".
    /// Negative values throw and zero is allowed.
    /// </summary>
    internal static string Counter(long value)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(value);
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Guid.Empty throws. Other values use the "D" format, 36 lowercase hex characters with
    /// hyphens, which is the form RequiredGuid accepts on read.
    /// </summary>
    internal static string Id(Guid value)
    {
        if (value == Guid.Empty)
        {
            throw new ArgumentException("Cloud identities cannot be empty.", nameof(value));
        }

        return value.ToString("D");
    }

    /// <summary>
    /// A subject identity must be 1–128 characters, not "." or "..", with no leading or trailing
    /// whitespace, and with no control character, surrogate, '/', '\' or '%'. The length test runs
    /// first, so null and empty throw before value[0] or value[^1] is read. Rejecting surrogates
    /// means characters outside the Basic Multilingual Plane fail.
    /// </summary>
    internal static void ValidateSubjectId(string value, string parameterName)
    {
        if (value is not { Length: >= 1 and <= 128 } ||
            value is "." or ".." ||
            char.IsWhiteSpace(value[0]) ||
            char.IsWhiteSpace(value[^1]) ||
            value.Any(character =>
                char.IsControl(character) ||
                char.IsSurrogate(character) ||
                character is '/' or '\\' or '%'))
        {
            throw new ArgumentException("Cloud subject identity is not canonical.", parameterName);
        }
    }

    /// <summary>
    /// Accepts exactly 64 characters of 0–9 and a–f. Null, uppercase hex or any other length
    /// returns false.
    /// </summary>
    internal static bool IsSha256(string? value) =>
        value is not null &&
        value.Length == 64 &&
        value.All(character =>
            (character is >= '0' and <= '9') ||
            (character is >= 'a' and <= 'f'));

    private static byte[] Write(Action<Utf8JsonWriter> body)
    {
        var buffer = new ArrayBufferWriter<byte>(512);
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions
        {
            Indented = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }))
        {
            writer.WriteStartObject();
            body(writer);
            writer.WriteEndObject();
        }

        // The writer is disposed, which flushes its pending bytes, before WrittenSpan is read;
        // reading inside the using block could miss buffered output. If body throws, no array is
        // returned.
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Fields are written in the order kind, operationId, authorityEpoch, and the epoch may be
    /// zero.
    /// </summary>
    private static void Header(Utf8JsonWriter writer, string kind, Guid operationId, long authorityEpoch)
    {
        writer.WriteString("kind", kind);
        writer.WriteString("operationId", Id(operationId));
        writer.WriteString("authorityEpoch", Counter(authorityEpoch));
    }

    private static void Binding(Utf8JsonWriter writer, Guid projectId, Guid replicaId, long bindingEpoch)
    {
        // bindingEpoch must be at least 1, which is stricter than Counter, since Counter allows
        // zero.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bindingEpoch);
        writer.WriteString("projectId", Id(projectId));
        writer.WriteString("replicaId", Id(replicaId));
        writer.WriteString("bindingEpoch", Counter(bindingEpoch));
    }

    private static void WriteHome(Utf8JsonWriter writer, ProjectSyncCloudHome home)
    {
        ArgumentNullException.ThrowIfNull(home);
        writer.WriteStartObject("home");
        writer.WriteString("kind", home.Kind);
        // ownerId is written only for non-personal Homes, mirroring ParseHome, which reads ownerId
        // only for the organization kind.
        if (!home.IsPersonal)
        {
            writer.WriteString("ownerId", home.OwnerId);
        }

        writer.WriteEndObject();
    }

    private static void WriteObjectRef(
        Utf8JsonWriter writer,
        string name,
        ProjectSyncCloudObjectRef value)
    {
        writer.WritePropertyName(name);
        WriteObjectRefValue(writer, value);
    }

    /// <summary>
    /// Shared by WriteObjectRef and WriteObjects. It throws ArgumentException or a subclass for a
    /// null reference, a non-positive length, a blank media type, or a digest that is not lowercase
    /// SHA-256.
    /// </summary>
    private static void WriteObjectRefValue(Utf8JsonWriter writer, ProjectSyncCloudObjectRef value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value.Length);
        ArgumentException.ThrowIfNullOrWhiteSpace(value.MediaType);
        writer.WriteStartObject();
        writer.WriteString("sha256", ValidateSha256(value.Sha256));
        writer.WriteNumber("length", value.Length);
        writer.WriteString("mediaType", value.MediaType);
        writer.WriteEndObject();
    }

    private static void WriteObjects(
        Utf8JsonWriter writer,
        IReadOnlyList<ProjectSyncCloudObjectRef> objects)
    {
        ArgumentNullException.ThrowIfNull(objects);
        // An empty inventory throws, and a null entry in the list throws inside
        // WriteObjectRefValue.
        if (objects.Count == 0)
        {
            throw new ArgumentException("Cloud graph inventory cannot be empty.", nameof(objects));
        }

        writer.WriteStartArray("objects");
        foreach (var value in objects)
        {
            WriteObjectRefValue(writer, value);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Returns its input so the check can be used inline within WriteString calls.
    /// </summary>
    private static string ValidateSha256(string value)
    {
        if (!IsSha256(value))
        {
            throw new ArgumentException("Cloud object digest must be lowercase SHA-256.", nameof(value));
        }

        return value;
    }

    private static void ValidatePrepareKind(string prepareKind)
    {
        if (prepareKind is not ("prepare" or "prepare_bootstrap"))
        {
            throw new ArgumentOutOfRangeException(nameof(prepareKind));
        }
    }

    /// <summary>
    /// A machine code is 1–64 characters of lowercase ASCII letters, digits and underscore.
    /// </summary>
    private static bool IsMachineCode(string? value) =>
        value is { Length: > 0 and <= 64 } &&
        value.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');

    private static bool IsCounter(string? value)
    {
        // Counter text is 1–19 ASCII digits with no leading zero except "0" itself: "0" and "17"
        // pass, while "007", "", "-1" and "1e3" fail. Nineteen digits can still exceed
        // long.MaxValue, which RequiredCounter catches with its parse.
        if (value is not { Length: > 0 and <= 19 } || !value.All(char.IsAsciiDigit))
        {
            return false;
        }

        return value == "0" || value[0] != '0';
    }

    private static ProjectSyncCloudProtocolException Protocol(string message) =>
        new(message);

    private static void RequireObject(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw Protocol("Cloud response value must be an object.");
        }
    }

    private static JsonElement RequiredProperty(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
        {
            throw Protocol("Cloud response is missing '" + name + "'.");
        }

        return value;
    }

    /// <summary>
    /// Absent and JSON null both give null, and any other non-object kind throws.
    /// </summary>
    private static JsonElement? NullableObject(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        RequireObject(value);
        return value;
    }

    private static string RequiredString(JsonElement root, string name)
    {
        var value = RequiredProperty(root, name);
        // An empty string is treated like a missing value and throws.
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { Length: > 0 } text)
        {
            throw Protocol("Cloud field '" + name + "' must be a non-empty string.");
        }

        return text;
    }

    private static Guid RequiredGuid(JsonElement root, string name)
    {
        // TryParseExact with "D" accepts only the 36-character hyphenated form, so braces or the
        // 32-digit "N" form fail. Guid.Empty is rejected as well.
        if (!Guid.TryParseExact(RequiredString(root, name), "D", out var value) || value == Guid.Empty)
        {
            throw Protocol("Cloud field '" + name + "' must be a GUID.");
        }

        return value;
    }

    private static Guid? NullableGuid(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // The property is looked up again through RequiredGuid, so a present non-null value must
        // be a non-empty string in "D" form.
        return RequiredGuid(root, name);
    }

    private static long RequiredCounter(JsonElement root, string name)
    {
        var text = RequiredString(root, name);
        // Counters arrive as JSON strings, not numbers. IsCounter enforces the canonical form,
        // then the NumberStyles.None parse rejects values above long.MaxValue. For example,
        // "9999999999999999999" passes IsCounter but fails the parse.
        if (!IsCounter(text) || !long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            throw Protocol("Cloud counter '" + name + "' is not canonical.");
        }

        return value;
    }

    private static long RequiredInt64(JsonElement root, string name)
    {
        var value = RequiredProperty(root, name);
        // The value must be a JSON number that is integral, fits in long and is not negative; 1.5
        // fails TryGetInt64.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var number) || number < 0)
        {
            throw Protocol("Cloud field '" + name + "' must be a non-negative integer.");
        }

        return number;
    }

    private static int RequiredInt32(JsonElement root, string name)
    {
        var value = RequiredProperty(root, name);
        // Negative values are allowed here, unlike in RequiredInt64.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number))
        {
            throw Protocol("Cloud field '" + name + "' must be an integer.");
        }

        return number;
    }

    private static bool RequiredBoolean(JsonElement root, string name)
    {
        var value = RequiredProperty(root, name);
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw Protocol("Cloud field '" + name + "' must be a boolean.");
        }

        return value.GetBoolean();
    }

    private static DateTimeOffset RequiredTimestamp(JsonElement root, string name)
    {
        var text = RequiredString(root, name);
        // Parsing is not tied to one format. Text without an offset is taken as UTC, and the
        // result is converted so that its offset is zero.
        if (!DateTimeOffset.TryParse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var value))
        {
            throw Protocol("Cloud timestamp '" + name + "' is invalid.");
        }

        return value;
    }

    /// <summary>
    /// The returned enumerator is lazy, so item-level checks in a caller's Select run only when
    /// ToArray materializes it.
    /// </summary>
    private static IEnumerable<JsonElement> RequiredArray(JsonElement root, string name)
    {
        var property = RequiredProperty(root, name);
        if (property.ValueKind != JsonValueKind.Array)
        {
            throw Protocol("Cloud field '" + name + "' must be an array.");
        }

        return property.EnumerateArray();
    }
}
