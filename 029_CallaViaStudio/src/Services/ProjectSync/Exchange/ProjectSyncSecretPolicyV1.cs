/*
 * Walks every node of a parsed manifest recursively: objects get a digest check against the index
 * and a scan of their property names, arrays are walked item by item, and string values starting
 * with resources/ must be carried paths. A breach throws a SecretPolicyViolation exception naming
 * the manifest label; numbers, booleans and nulls pass.
 */
using System.Text.Json;

namespace CallaVia.Studio.Services.ProjectSync.Exchange;

/// <summary>
/// Security policy 1 for exchanged manifests: no credential-bearing member carries a value, and
/// every resource a manifest names is one the snapshot itself carries, with the digest it declares.
/// </summary>
internal static class ProjectSyncSecretPolicyV1
{
    /// <summary>
    /// Matched as substrings of the lower-cased property name, so ApiKeyValue folds to apikeyvalue
    /// and matches apikey.
    /// </summary>
    private static readonly string[] SecretNameParts =
        ["password", "passwd", "secret", "token", "apikey", "api_key", "privatekey", "private_key", "credential", "authorization", "cookie", "streamkey", "stream_key"];

    internal static void ValidateManifest(
        byte[] manifest,
        string label,
        IReadOnlySet<string> resourcePaths,
        IReadOnlyDictionary<string, string> resourceDigests)
    {
        // Nesting deeper than 64 levels makes Parse throw a JsonException.
        using var document = JsonDocument.Parse(manifest, new JsonDocumentOptions { MaxDepth = 64 });
        Visit(document.RootElement, label, resourcePaths, resourceDigests);
    }

    private static void Visit(JsonElement element, string label, IReadOnlySet<string> resourcePaths, IReadOnlyDictionary<string, string> resourceDigests)
    {
        switch (element.ValueKind)
        {
            // A path missing from the digest map passes here; if it starts with resources/, the
            // string case below still rejects it when the value is visited.
            case JsonValueKind.Object:
                // A resource reference that states a digest must state the one the index carries.
                if (element.TryGetProperty("path", out var path) && path.ValueKind == JsonValueKind.String
                    && element.TryGetProperty("sha256", out var sha256) && sha256.ValueKind == JsonValueKind.String
                    && resourceDigests.TryGetValue(path.GetString()!, out var indexed) && !string.Equals(indexed, sha256.GetString(), StringComparison.Ordinal))
                    throw Violation(label, "states another digest for " + path.GetString());
                foreach (var property in element.EnumerateObject())
                {
                    // Only a non-empty string counts as a credential; an empty string or null
                    // passes, and an object under such a name is still walked.
                    if (IsSecretName(property.Name) && property.Value is { ValueKind: JsonValueKind.String } value && value.GetString()!.Length > 0)
                        throw Violation(label, "carries a credential in '" + property.Name + "'");
                    Visit(property.Value, label, resourcePaths, resourceDigests);
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray()) Visit(item, label, resourcePaths, resourceDigests);
                break;
            case JsonValueKind.String:
                string text = element.GetString()!;
                // Applies to any string, property value or array item alike; the prefix test is
                // ordinal, so Resources/a.png is not checked.
                if (text.StartsWith("resources/", StringComparison.Ordinal) && !resourcePaths.Contains(text))
                    throw Violation(label, "names a resource the snapshot does not carry");
                break;
        }
    }

    private static bool IsSecretName(string name)
    {
        string folded = name.ToLowerInvariant();
        return SecretNameParts.Any(part => folded.Contains(part, StringComparison.Ordinal));
    }

    private static ProjectSyncArchiveValidationException Violation(string label, string reason) =>
        new(ProjectSyncArchiveErrorCode.SecretPolicyViolation, $"Exchange manifest {label} {reason}.");
}
