using System.Collections.Generic;

namespace CallaVia.Studio.Mcp;

/// <summary>
/// Result of an MCP motion batch request: the PNG bytes of the (possibly N×M) frame
/// contact sheet, plus the per-frame metadata so the caller can decode it.
/// For a single-frame request this is just a normal preview with one frame entry.
/// </summary>
public sealed record McpMotionBatchResult(
    byte[] Png,
    int Width,
    int Height,
    IReadOnlyList<McpMotionBatchFrameResult> Frames);
