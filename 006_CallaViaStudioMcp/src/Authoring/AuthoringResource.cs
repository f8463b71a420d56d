using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace CallaVia.Studio.Mcp.Authoring;

/// <summary>
/// One bundled file: its skill:// URI and bytes, decoded strictly as UTF-8 Markdown.
/// </summary>
internal sealed record AuthoringResource(string Uri, byte[] Content)
{
    public string Text { get; } = AuthoringKnowledgeCatalog.StrictUtf8.GetString(Content);

    public string MimeType => "text/markdown";

    public long Size => Content.LongLength;

    public string Digest { get; } = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Content));
}

/// <summary>
/// One skill entrypoint with its frontmatter and every file under its directory.
/// </summary>
internal sealed record AuthoringSkill(
    string Uri,
    FrozenDictionary<string, object> Frontmatter,
    ImmutableArray<AuthoringSkillResource> Resources);

internal sealed record AuthoringSkillResource(string Uri, string Digest, long Size);

/// <summary>
/// Settings object advertised under the skills extension; the extension has no options, so it
/// serializes as an empty object.
/// </summary>
internal sealed record StudioGuideCapability;
