/*
 * Serializes the V1 manifest and scenario to UTF-8 JSON and reads them back under strict rules.
 * These rules forbid a BOM, comments, trailing commas, name case folding, unknown or duplicate
 * properties and numbers written as strings, and they enforce required and non-nullable members.
 * Two lighter readers walk a JsonDocument instead of binding types: ReadSchemaVersion extracts
 * only the integer schemaVersion, and ReadV1ResourceEntryNames lists the canonical resource entry
 * paths. Parse failures surface as VlScenarioContractException with the original exception kept as
 * inner. Contract exceptions raised inside a try block are rethrown unchanged, so their specific
 * codes survive.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Services.Mini.Scenarios.VlScenario.V1;

namespace CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

internal static class VlScenarioJson
{
    /// <summary>
    /// A single shared instance lets System.Text.Json reuse its cached type metadata across calls.
    /// It cannot be changed once it has been used.
    /// </summary>
    private static readonly JsonSerializerOptions Options = CreateOptions();

    internal static byte[] SerializeManifestV1(VlScenarioManifestV1 manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return JsonSerializer.SerializeToUtf8Bytes(manifest, Options);
    }

    internal static byte[] SerializeScenarioV1(VlScenarioDocumentV1 scenario)
    {
        ArgumentNullException.ThrowIfNull(scenario);
        return JsonSerializer.SerializeToUtf8Bytes(scenario, Options);
    }

    internal static VlScenarioManifestV1 DeserializeManifestV1(ReadOnlyMemory<byte> utf8Json)
    {
        return Deserialize<VlScenarioManifestV1>(utf8Json, VlScenarioContractErrorCode.InvalidManifest);
    }

    internal static VlScenarioDocumentV1 DeserializeScenarioV1(ReadOnlyMemory<byte> utf8Json)
    {
        return Deserialize<VlScenarioDocumentV1>(utf8Json, VlScenarioContractErrorCode.InvalidScenario);
    }

    /// <summary>
    /// Only schemaVersion is inspected, so properties that the V1 types would reject do not cause a
    /// failure here.
    /// </summary>
    internal static int ReadSchemaVersion(ReadOnlyMemory<byte> utf8Json)
    {
        ReadOnlySpan<byte> bytes = utf8Json.Span;
        if (HasUtf8Bom(bytes))
        {
            throw new VlScenarioContractException(
                VlScenarioContractErrorCode.InvalidManifest,
                "UTF-8 BOM is not allowed.");
        }

        try
        {
            using var document = JsonDocument.Parse(utf8Json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow
            });
            JsonElement root = document.RootElement;
            // For example, a root of [1] or "x" fails here and is reported as InvalidManifest.
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("Manifest root must be an object.");
            }

            // JsonDocument.Parse is not told to reject repeated names, so duplicates are searched
            // for throughout the tree before the version is trusted.
            ValidateNoDuplicateProperties(root);

            // A value of 1 passes. A string "1" fails the kind check, and 3000000000 fails
            // TryGetInt32 because it is outside the int range.
            if (!root.TryGetProperty("schemaVersion", out JsonElement schemaVersion) ||
                schemaVersion.ValueKind != JsonValueKind.Number ||
                !schemaVersion.TryGetInt32(out int result))
            {
                throw new JsonException("Manifest schema version must be an integer.");
            }

            return result;
        }
        catch (VlScenarioContractException)
        {
            throw;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            throw new VlScenarioContractException(
                VlScenarioContractErrorCode.InvalidManifest,
                "Manifest bootstrap JSON is invalid.",
                ex);
        }
    }

    /// <summary>
    /// Returns resource paths in manifest order, each exactly "resources/" followed by a
    /// 64-character lowercase hex id. Comparison is ordinal, so nothing is normalized: an id with
    /// uppercase hex is rejected rather than lowercased.
    /// </summary>
    internal static ImmutableArray<string> ReadV1ResourceEntryNames(
        ReadOnlyMemory<byte> utf8Json,
        int? maximumResourceCount = null)
    {
        ReadOnlySpan<byte> bytes = utf8Json.Span;
        if (HasUtf8Bom(bytes))
        {
            throw new VlScenarioContractException(
                VlScenarioContractErrorCode.InvalidManifest,
                "UTF-8 BOM is not allowed.");
        }

        try
        {
            using var document = JsonDocument.Parse(utf8Json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow
            });
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("resources", out JsonElement resources) ||
                resources.ValueKind != JsonValueKind.Array)
            {
                throw new JsonException("Manifest resources must be an array.");
            }

            ValidateNoDuplicateProperties(root);
            // The cap is checked against the array length before any element is inspected, so an
            // oversized index fails as OperationalLimitExceeded without being walked. A null
            // maximum means no cap.
            if (maximumResourceCount.HasValue &&
                resources.GetArrayLength() > maximumResourceCount.Value)
            {
                throw new VlScenarioContractException(
                    VlScenarioContractErrorCode.OperationalLimitExceeded,
                    "Manifest declares too many scenario resources.");
            }

            // MoveToImmutable requires Count to equal the capacity set here. That holds because
            // each array element is either added or causes a throw.
            ImmutableArray<string>.Builder builder =
                ImmutableArray.CreateBuilder<string>(resources.GetArrayLength());
            var uniqueEntryNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonElement resource in resources.EnumerateArray())
            {
                if (resource.ValueKind != JsonValueKind.Object ||
                    !resource.TryGetProperty("id", out JsonElement id) ||
                    id.ValueKind != JsonValueKind.String ||
                    !resource.TryGetProperty("path", out JsonElement path) ||
                    path.ValueKind != JsonValueKind.String)
                {
                    throw new JsonException("Manifest resource index is invalid.");
                }

                string resourceId = id.GetString()!;
                string entryName = path.GetString()!;
                // For example, id "ab…" of 64 lowercase hex characters with path "resources/ab…"
                // passes. Path "resources/AB…" or "./resources/ab…" fails, and a second resource
                // with the same path fails because HashSet.Add returns false.
                if (!IsLowerHexSha256(resourceId) ||
                    !StringComparer.Ordinal.Equals(entryName, "resources/" + resourceId) ||
                    !uniqueEntryNames.Add(entryName))
                {
                    throw new JsonException("Manifest resource path is not canonical and unique.");
                }

                builder.Add(entryName);
            }

            return builder.MoveToImmutable();
        }
        catch (VlScenarioContractException)
        {
            throw;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            throw new VlScenarioContractException(
                VlScenarioContractErrorCode.InvalidManifest,
                "Manifest resource index is invalid.",
                ex);
        }
    }

    /// <summary>
    /// A null result occurs only for the JSON literal null. Other non-object roots fail inside the
    /// serializer and are wrapped below.
    /// </summary>
    private static T Deserialize<T>(
        ReadOnlyMemory<byte> utf8Json,
        VlScenarioContractErrorCode errorCode)
        where T : class
    {
        ReadOnlySpan<byte> bytes = utf8Json.Span;
        if (HasUtf8Bom(bytes))
        {
            throw new VlScenarioContractException(errorCode, "UTF-8 BOM is not allowed.");
        }

        try
        {
            T? result = JsonSerializer.Deserialize<T>(bytes, Options);
            if (result is null)
            {
                throw new VlScenarioContractException(errorCode, "JSON root must be an object.");
            }

            return result;
        }
        catch (VlScenarioContractException)
        {
            throw;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            throw new VlScenarioContractException(
                errorCode,
                "JSON payload is invalid.",
                ex);
        }
    }

    /// <summary>
    /// Only the three leading bytes are examined, so a BOM later in the text is left to the parser.
    /// Inputs shorter than three bytes return false.
    /// </summary>
    private static bool HasUtf8Bom(ReadOnlySpan<byte> utf8Json)
    {
        return utf8Json.Length >= 3 &&
            utf8Json[0] == 0xEF &&
            utf8Json[1] == 0xBB &&
            utf8Json[2] == 0xBF;
    }

    /// <summary>
    /// Accepts exactly 64 characters drawn from 0–9 and a–f. Any uppercase letter or other
    /// character returns false.
    /// </summary>
    private static bool IsLowerHexSha256(string value)
    {
        if (value.Length != 64)
        {
            return false;
        }

        foreach (char c in value)
        {
            bool validLower = c is >= '0' and <= '9' or >= 'a' and <= 'f';
            if (!validLower)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Each object gets its own name set, so the same name may appear in sibling or nested objects.
    /// Recursion depth is bounded by the nesting JsonDocument.Parse already accepted.
    /// </summary>
    private static void ValidateNoDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new JsonException("Duplicate JSON property is not allowed.");
                }

                ValidateNoDuplicateProperties(property.Value);
            }

            return;
        }

        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement child in element.EnumerateArray())
            {
                ValidateNoDuplicateProperties(child);
            }
        }
    }

    /// <summary>
    /// UnmappedMemberHandling.Disallow rejects unknown properties. The two Respect options make a
    /// missing required constructor argument, or null in a non-nullable member, an error. Strict
    /// number handling rejects numbers written as strings.
    /// </summary>
    private static JsonSerializerOptions CreateOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = false,
            AllowTrailingCommas = false,
            ReadCommentHandling = JsonCommentHandling.Disallow,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            AllowDuplicateProperties = false,
            RespectRequiredConstructorParameters = true,
            RespectNullableAnnotations = true,
            NumberHandling = JsonNumberHandling.Strict
        };
    }

}
