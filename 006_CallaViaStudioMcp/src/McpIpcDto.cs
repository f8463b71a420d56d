using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Mcp;

/// <summary>Describes one raster image asset of the opened desktop document.</summary>
/// <param name="ResourceId">The document asset resource identifier.</param>
/// <param name="Sha256">The 64-character lowercase SHA-256 content digest.</param>
/// <param name="MimeType">The canonical image MIME type.</param>
/// <param name="Width">The decoded width in pixels.</param>
/// <param name="Height">The decoded height in pixels.</param>
/// <param name="EncodedBytes">The original encoded image size in bytes.</param>
/// <param name="Attribution">Explicit provenance or license text, when supplied.</param>
/// <param name="ElementIds">Canvas elements currently referencing the asset.</param>
/// <param name="Rejection">The safety or validation rejection code, when unavailable.</param>
public sealed record McpDocumentAssetInfo(
    string ResourceId,
    string Sha256,
    string MimeType,
    int Width,
    int Height,
    int EncodedBytes,
    string? Attribution,
    string[] ElementIds,
    string? Rejection);

/// <summary>A revision-scoped page of raster image assets.</summary>
/// <param name="DocumentToken">The desktop document-session token.</param>
/// <param name="Revision">The document revision represented by this page.</param>
/// <param name="Assets">The sorted page of raster image assets.</param>
/// <param name="NextOffset">The next one-based offset when additional assets exist.</param>
public sealed record McpDocumentAssetPage(
    string DocumentToken,
    long Revision,
    IReadOnlyList<McpDocumentAssetInfo> Assets,
    int? NextOffset);

/// <summary>A revision-checked canonical geometry mutation for the opened desktop document.</summary>
/// <param name="ControlSession">The explicit non-secret desktop project-control session.</param>
/// <param name="OperationId">An idempotency key whose retry must byte-match the original operation.</param>
/// <param name="ExpectedConfigurationToken">The exact current canonical configuration token.</param>
/// <param name="Width">The requested finite, positive output width in pixels.</param>
/// <param name="Height">The requested finite, positive output height in pixels.</param>
public sealed record McpCanvasApplyRequest(string ControlSession, string OperationId, string ExpectedConfigurationToken, int Width, int Height);

/// <summary>The explicit desktop canvas-and-generation state included in configuration identity.</summary>
/// <param name="Width">The atomically published render-generation width.</param>
/// <param name="Height">The atomically published render-generation height.</param>
/// <param name="GenerationId">The retained native generation identity.</param>
/// <param name="CleanupConfirmed">Whether retirement has confirmed complete native cleanup.</param>
/// <param name="Phase">The conservative render-preview lifecycle phase name.</param>
/// <param name="GeometryAvailable">Whether retained bitmaps preserve their queried geometry.</param>
public sealed record McpCanvasNativeState(int? Width, int? Height, long? GenerationId, bool CleanupConfirmed, string Phase, bool GeometryAvailable);

/// <summary>An opaque desktop-issued canonical canvas configuration.</summary>
/// <param name="Width">The canonical output width in pixels.</param>
/// <param name="Height">The canonical output height in pixels.</param>
/// <param name="Revision">The canonical project-configuration revision.</param>
/// <param name="Native">The optional native display or generation state accompanying the revision.</param>
public sealed record McpCanvasConfiguration(int Width, int Height, long Revision, McpCanvasNativeState? Native = null);
