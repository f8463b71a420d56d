using System;
using System.Collections.Generic;
using CallaVia.Studio.Domain.Slides.Motion;

namespace CallaVia.Studio.Mcp;

/// <summary>
/// Immutable authority view of one open MCP editing document.
/// </summary>
public sealed record McpWorkspaceDocument(string DocumentToken, Guid SessionId, string Title, string FilePath, bool IsDirty, string State, long Revision, long SavedRevision);

/// <summary>
/// Immutable open-document state with a monotonic workspace revision.
/// </summary>
public sealed record McpWorkspaceSnapshot(long WorkspaceRevision, string ActiveDocumentToken, IReadOnlyList<McpWorkspaceDocument> Documents);

/// <summary>
/// One original workspace/document transition or explicit session lifecycle request.
/// </summary>
public sealed record McpWorkspaceRequest(string Kind, string IdempotencyKey, string? DocumentToken = null, long? ExpectedRevision = null, long? ExpectedWorkspaceRevision = null, string? Title = null, string? Path = null, bool Overwrite = false, string? ExpectedFileSha256 = null);
/// <summary>
/// Result of applying one workspace transition exactly once.
/// </summary>
public sealed record McpWorkspaceResult(bool Applied, bool Replayed, bool Changed, McpWorkspaceSnapshot Workspace, McpWorkspaceDocument? Document, string? FileSha256, IReadOnlyList<MotionFinding> Findings);
