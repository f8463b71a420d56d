/*
 * Connects the authoring catalog to an MCP server as the skills extension plus plain resources,
 * and implements the skills/list and skills/get methods. Configure needs options with no resource
 * handlers and no existing skills extension. It sets the server instructions, advertises
 * non-subscribable resources and the extension, and installs the AuthoringResourceTools handlers
 * plus its own two handlers. Both skill methods read parameters through Parameters and
 * OptionalString, return cacheable JSON, and share the cursor scheme of Fingerprint, Cursor and
 * CursorOffset.
 */
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CallaVia.Studio.Mcp.Authoring;

internal static class AuthoringSkillsProtocol
{
    internal const string ExtensionIdentifier = "io.modelcontextprotocol/skills";
    internal const int SkillPageSize = 2;
    internal const int ResourcePageSize = 4;
    internal static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(5);

    public static void Configure(McpServerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Configure takes ownership of both resource handlers, and it throws rather than replace
        // handlers that are already set.
        if (options.Handlers.ListResourcesHandler is not null ||
            options.Handlers.ReadResourceHandler is not null)
        {
            throw new InvalidOperationException(
                "Authoring resources already have a handler.");
        }

        options.ServerInstructions =
            "CallaVia Studio: discover setup, recording, camera, audio, outputs and editing with studio_search_capabilities; read studio_get_guide. studio_get_overview reads live state, not device readiness. For visual work read design_get_guide and composition_get_context, then motion_get_schema. Validate and inspect native previews; re-read document token/revision before mutations with a unique key. Preserve sources and existing work. Never invent devices, facts, asset rights or successful output.";
        options.Capabilities ??= new ServerCapabilities();
        options.Capabilities.Resources ??= new ResourcesCapability();
        // Clients are told that neither subscriptions nor list-change notifications are offered.
        // Staleness shows up instead through cursor fingerprints and the cache lifetime.
        options.Capabilities.Resources.Subscribe = false;
        options.Capabilities.Resources.ListChanged = false;
        options.Capabilities.Extensions ??= new Dictionary<string, object>(
            StringComparer.Ordinal);
        // TryAdd fails if this extension key is already registered, and that case is reported as
        // an error rather than silently kept.
        if (!options.Capabilities.Extensions.TryAdd(
            ExtensionIdentifier,
            JsonSerializer.SerializeToElement(new StudioGuideCapability(), JsonSerializerOptions.Default)))
        {
            throw new InvalidOperationException("The authoring skills extension is already registered.");
        }

        options.Handlers.ListResourcesHandler = AuthoringResourceTools.List;
        options.Handlers.ReadResourceHandler = AuthoringResourceTools.Read;
        options.RequestHandlers ??= [];
        options.RequestHandlers.Add(new McpServerRequestHandler
        {
            Method = "skills/list",
            Handler = List
        });
        options.RequestHandlers.Add(new McpServerRequestHandler
        {
            Method = "skills/get",
            RoutingNameParameter = "uri",
            Handler = Get
        });
    }

    private static ValueTask<JsonNode> List(JsonRpcRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var parameters = Parameters(request);
        var cursor = OptionalString(parameters, "cursor");
        var skills = AuthoringKnowledgeCatalog.Skills;
        var fingerprint = Fingerprint(
            skills.SelectMany(skill => skill.Resources)
                .Select(resource => resource.Uri + "\n" + resource.Digest));
        var offset = CursorOffset(cursor, "skills", fingerprint, SkillPageSize, skills.Length);
        var page = new JsonArray();
        foreach (var skill in skills.Skip(offset).Take(SkillPageSize))
        {
            cancellationToken.ThrowIfCancellationRequested();
            page.Add(SkillEntry(skill));
        }

        var result = CacheResult();
        result["skills"] = page;
        // A cursor is sent only while entries remain. For example, with five skills and a page
        // size of 2, pages start at 0, 2 and 4, and the third page ends the listing.
        if (offset + page.Count < skills.Length)
        {
            result["nextCursor"] = Cursor("skills", fingerprint, offset + page.Count);
        }

        return ValueTask.FromResult<JsonNode>(result);
    }

    private static ValueTask<JsonNode> Get(JsonRpcRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var parameters = Parameters(request);
        var uri = OptionalString(parameters, "uri");
        // A missing URI and a URI that names no skill both give this error. A URI that is not a
        // string was already rejected by OptionalString.
        if (uri is null || !AuthoringKnowledgeCatalog.TryGetSkill(uri, out var skill) || skill is null)
        {
            throw InvalidParameters("Unknown authoring skill URI.");
        }

        var result = CacheResult();
        result["skill"] = SkillEntry(skill!);
        return ValueTask.FromResult<JsonNode>(result);
    }

    private static JsonObject SkillEntry(AuthoringSkill skill) => new()
    {
        ["uri"] = skill.Uri,
        ["frontmatter"] = JsonSerializer.SerializeToNode(skill.Frontmatter),
        ["resources"] = new JsonArray([.. skill.Resources.Select(resource => (JsonNode)new JsonObject
        {
            ["uri"] = resource.Uri,
            ["digest"] = resource.Digest,
            ["size"] = resource.Size
        })])
    };

    private static JsonObject CacheResult() => new()
    {
        ["resultType"] = "complete",
        ["ttlMs"] = (long)CacheLifetime.TotalMilliseconds,
        ["cacheScope"] = "public"
    };

    private static JsonObject Parameters(JsonRpcRequest request) => request.Params switch
    {
        null => new JsonObject(),
        JsonObject parameters => parameters,
        _ => throw InvalidParameters("Request parameters must be an object.")
    };

    private static string? OptionalString(JsonObject parameters, string name)
    {
        // A missing property yields null. A property that is present must be a non-null JSON
        // string of at most 2048 characters; an explicit null or a number is rejected.
        if (!parameters.TryGetPropertyValue(name, out var value)) return null;
        if (value is JsonValue json && json.TryGetValue(out string? text) &&
            text is not null && text.Length <= 2048)
        {
            return text;
        }

        throw InvalidParameters("Invalid " + name + " parameter.");
    }

    internal static string Fingerprint(IEnumerable<string> values)
    {
        // Values are joined with newlines before hashing. The digest is 64 lowercase hex
        // characters, so it has no colon and survives the cursor's colon split.
        var bytes = Encoding.UTF8.GetBytes(string.Join("\n", values));
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>
    /// The cursor is Base64 of kind:fingerprint:offset; offset 4 in resources, for example, encodes
    /// resources:&lt;hash&gt;:4. The invariant culture keeps the digits plain ASCII.
    /// </summary>
    internal static string Cursor(string kind, string fingerprint, int offset) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(
            kind + ":" + fingerprint + ":" + offset.ToString(
                System.Globalization.CultureInfo.InvariantCulture)));

    internal static int CursorOffset(
        string? cursor,
        string kind,
        string fingerprint,
        int pageSize,
        int count)
    {
        // No cursor means the first page, which is why an encoded offset of 0 is never accepted
        // below.
        if (cursor is null) return 0;
        if (cursor.Length is < 1 or > 256) throw InvalidParameters("Invalid authoring catalog cursor.");
        string[] parts;
        try
        {
            parts = Encoding.UTF8.GetString(Convert.FromBase64String(cursor)).Split(':');
        }
        catch (FormatException)
        {
            throw InvalidParameters("Invalid authoring catalog cursor.");
        }

        // Rejects any of these: the wrong kind, a fingerprint from another catalog, a sign or
        // spaces in the number, an offset outside 1 to count-1 or off a page boundary, or a
        // non-canonical encoding. The last case is caught because re-encoding must reproduce the
        // cursor exactly.
        if (parts.Length != 3 ||
            parts[0] != kind ||
            parts[1] != fingerprint ||
            !int.TryParse(parts[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var offset) ||
            offset <= 0 ||
            offset >= count ||
            offset % pageSize != 0 ||
            Cursor(kind, fingerprint, offset) != cursor)
        {
            throw InvalidParameters("Invalid or stale authoring catalog cursor.");
        }

        return offset;
    }

    internal static McpProtocolException InvalidParameters(string message) =>
        new(message, McpErrorCode.InvalidParams);
}
