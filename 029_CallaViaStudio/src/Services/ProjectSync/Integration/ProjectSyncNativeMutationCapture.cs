/*
 * Immutable records for an artifact graph: objects by SHA-256, length and media type, entries
 * binding logical paths and roles to them, plus a root hash and slide order.
 */
namespace CallaVia.Studio.Services.ProjectSync.Integration;

internal sealed record ProjectSyncGraphObject(string Sha256, long Length, string MediaType);
internal sealed record ProjectSyncGraphEntry(string LogicalPath, string Role, ProjectSyncGraphObject Object);
internal sealed record ProjectSyncGraphArtifact(
    string RootSha256,
    IReadOnlyList<string> SlideOrder,
    IReadOnlyList<ProjectSyncGraphEntry> Entries,
    string ObjectDirectory,
    string? ObjectCodec = null);
