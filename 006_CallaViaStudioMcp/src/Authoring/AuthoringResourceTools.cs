/*
 * Serves the authoring catalog as MCP resources. List pages through every file of every skill,
 * four per page, and Read returns one file's text by URI. List hashes the whole URI-and-digest
 * manifest and ties its continuation cursor to that hash, so a cursor from before a catalog change
 * is rejected rather than skipping or repeating entries. Both handlers mark results as complete
 * and publicly cacheable for the shared lifetime.
 */
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace CallaVia.Studio.Mcp.Authoring;

internal static class AuthoringResourceTools
{
    internal static ValueTask<ListResourcesResult> List(
        RequestContext<ListResourcesRequestParams> request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var resources = AuthoringKnowledgeCatalog.Skills
            .SelectMany(skill => skill.Resources)
            .ToArray();
        // This is the same input as the skills/list fingerprint, so both listings go stale
        // together. The kind string inside the cursor keeps the two cursor types apart.
        var fingerprint = AuthoringSkillsProtocol.Fingerprint(
            resources.Select(resource => resource.Uri + "\n" + resource.Digest));
        var offset = AuthoringSkillsProtocol.CursorOffset(
            request.Params?.Cursor,
            "resources",
            fingerprint,
            AuthoringSkillsProtocol.ResourcePageSize,
            resources.Length);

        var page = new List<Resource>();
        foreach (var entry in resources.Skip(offset).Take(AuthoringSkillsProtocol.ResourcePageSize))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A manifest entry that cannot be read means the catalog is inconsistent, so it is
            // raised as a server error rather than an invalid-params error.
            if (!AuthoringKnowledgeCatalog.TryReadResource(entry.Uri, out var resource) || resource is null)
            {
                throw new InvalidOperationException(
                    "Authoring catalog manifest contains an unreadable resource.");
            }

            var hasSkill = AuthoringKnowledgeCatalog.TryGetSkill(entry.Uri, out var skill)
                && skill is not null;
            page.Add(new Resource
            {
                Uri = resource.Uri,
                Name = hasSkill
                    ? (string)skill!.Frontmatter["name"]
                    : entry.Uri[(entry.Uri.LastIndexOf('/') + 1)..],
                Description = hasSkill
                    ? (string)skill!.Frontmatter["description"]
                    : "CallaVia authoring reference",
                MimeType = resource.MimeType,
                Size = resource.Size
            });
        }

        var result = new ListResourcesResult
        {
            Resources = page,
            ResultType = "complete",
            TimeToLive = AuthoringSkillsProtocol.CacheLifetime,
            CacheScope = CacheScope.Public,
            NextCursor = offset + page.Count < resources.Length
                ? AuthoringSkillsProtocol.Cursor("resources", fingerprint, offset + page.Count)
                : null
        };
        return ValueTask.FromResult(result);
    }

    internal static ValueTask<ReadResourceResult> Read(
        RequestContext<ReadResourceRequestParams> request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A missing URI and an unknown URI both lead to the same invalid-params error.
        if (request.Params?.Uri is not { } uri ||
            !AuthoringKnowledgeCatalog.TryReadResource(uri, out var resource) ||
            resource is null)
        {
            throw AuthoringSkillsProtocol.InvalidParameters("Unknown authoring resource URI.");
        }

        var result = new ReadResourceResult
        {
            ResultType = "complete",
            TimeToLive = AuthoringSkillsProtocol.CacheLifetime,
            CacheScope = CacheScope.Public,
            Contents =
            [
                new TextResourceContents
                {
                    Uri = resource.Uri,
                    MimeType = resource.MimeType,
                    Text = resource.Text
                }
            ]
        };
        return ValueTask.FromResult(result);
    }
}
