using System.Text.Json;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Slides.Motion;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Mcp;

/// <summary>Exposes the current document, motion authoring, and preview rendering.</summary>
public interface IMcpHostBridge
{
    /// <summary>Validated current document.</summary>
    Project Project { get; }

    /// <summary>Returns a compact context from the UI thread.</summary>
    McpMotionContext GetMotionContext();

    /// <summary>Returns the requested complete scene.</summary>
    JsonElement GetMotionScene(Guid slideId, CancellationToken cancellationToken);

    /// <summary>Applies a declarative patch.</summary>
    McpMotionApplyResult PatchMotion(McpMotionPatchRequest request, CancellationToken cancellationToken);

    /// <summary>Applies a compiled scene-local transaction.</summary>
    Task<McpMotionApplyResult> ApplyMotionAsync(
        McpMotionApplyRequest request,
        MotionCompilation compilation,
        CancellationToken cancellationToken);

    /// <summary>Appends generated slides atomically.</summary>
    McpMotionApplyResult ApplyGeneratedSlides(
        string documentToken,
        long expectedRevision,
        IReadOnlyList<Scene> scenes,
        CancellationToken cancellationToken);

    /// <summary>Imports and registers an asset in the current document.</summary>
    Task<McpAssetInfo> ImportMotionAssetAsync(
        string sourceKind,
        string source,
        string attribution,
        CancellationToken cancellationToken);

    /// <summary>Releases a temporary import.</summary>
    bool ReleaseMotionAsset(string assetRef);

    /// <summary>Renders one immutable preview.</summary>
    Task<McpMotionPreviewResult> RenderMotionPreviewAsync(
        MotionCompilation compilation,
        Scene scene,
        double timeMs,
        AnimationPhase phase,
        int width,
        int height,
        int releasedClickOrdinal,
        CancellationToken cancellationToken);

    /// <summary>Renders a transition preview.</summary>
    Task<McpMotionPreviewResult> RenderMotionTransitionPreviewAsync(
        MotionCompilation compilation,
        McpMotionTransitionPreviewRequest request,
        CancellationToken cancellationToken);

    /// <summary>Invokes a function on Studio's UI thread.</summary>
    Task<T> InvokeOnUiThreadAsync<T>(Func<T> action, CancellationToken ct);

    /// <summary>Invokes an action on the UI thread.</summary>
    Task InvokeOnUiThreadAsync(Action action, CancellationToken ct);

    /// <summary>Returns transaction wrappers for authored operations.</summary>
    IUndoableSceneOperationsBridge UndoableOps { get; }

    /// <summary>Renders a PNG thumbnail of a scene.</summary>
    Task<byte[]> RenderSlideThumbnailPngAsync(Scene scene, int width, int height, CancellationToken ct);

    /// <summary>Captures the full preview as a PNG.</summary>
    Task<byte[]> CapturePreviewFullPngAsync(int targetWidth, int targetHeight, CancellationToken ct);
}

/// <summary>Applies undoable scene and slide edits.</summary>
public interface IUndoableSceneOperationsBridge
{
    /// <summary>Adds an element.</summary>
    void AddElement(Scene scene, SceneElement element);

    /// <summary>Removes an element.</summary>
    void RemoveElement(Scene scene, SceneElement element);

    /// <summary>Appends or inserts a scene.</summary>
    void AddSlide(Scene scene, int? insertIndex, CancellationToken cancellationToken = default);

    /// <summary>Removes a scene by index.</summary>
    bool RemoveSlide(int index, CancellationToken cancellationToken = default);

    /// <summary>Moves a scene by index.</summary>
    bool MoveSlide(int from, int to, CancellationToken cancellationToken = default);

    /// <summary>Changes the scene title.</summary>
    void SetSlideTitle(Scene scene, string title, CancellationToken cancellationToken = default);
}

/// <summary>Captures preview frames.</summary>
public interface IMcpFrameSnapshotHostBridge
{
    /// <summary>Captures one preview frame.</summary>
    Task<McpFrameSnapshot> CapturePreviewFrameAsync(McpFrameSnapshotRequest request, CancellationToken cancellationToken);
}

/// <summary>Renders motion batches and exports motion videos.</summary>
public interface IMcpMotionBatchHostBridge
{
    /// <summary>Renders a batch of snapshots.</summary>
    Task<McpMotionBatchResult> RenderMotionBatchAsync(
        MotionCompilation compilation,
        McpMotionBatchRequest request,
        CancellationToken cancellationToken);

    /// <summary>Exports a preview video.</summary>
    Task<McpMotionVideoResult> ExportMotionVideoAsync(
        MotionCompilation compilation,
        McpMotionVideoRequest request,
        CancellationToken cancellationToken);
}

/// <summary>Reads composition context and renders composition previews.</summary>
public interface IMcpCompositionHostBridge
{
    /// <summary>Returns the composition context, optionally for one slide.</summary>
    JsonElement GetCompositionContext(Guid? slideId, CancellationToken cancellationToken);

    /// <summary>Renders one composition preview.</summary>
    Task<McpMotionPreviewResult> RenderCompositionPreviewAsync(
        MotionCompilation compilation,
        Scene scene,
        double timeMs,
        AnimationPhase phase,
        int width,
        int height,
        int releasedClickOrdinal,
        CancellationToken cancellationToken);
}

/// <summary>Lists and reuses temporary and document assets.</summary>
public interface IMcpAssetCatalogHostBridge
{
    /// <summary>Lists temporary assets.</summary>
    IReadOnlyList<McpAssetInfo> ListTemporaryAssets();

    /// <summary>Lists one page of document assets.</summary>
    Task<McpDocumentAssetPage> ListDocumentAssetsAsync(
        string documentToken,
        long expectedRevision,
        int offset,
        int limit,
        CancellationToken cancellationToken);

    /// <summary>Reuses an existing document asset.</summary>
    Task<McpAssetInfo> ReuseDocumentAssetAsync(
        string documentToken,
        long expectedRevision,
        string resourceId,
        CancellationToken cancellationToken);
}

/// <summary>Reads and controls playback.</summary>
public interface IMcpPlaybackHostBridge
{
    /// <summary>Returns the current playback state.</summary>
    McpPlaybackState GetPlaybackState();

    /// <summary>Executes a playback request.</summary>
    McpPlaybackResult ExecutePlayback(McpPlaybackRequest request, CancellationToken cancellationToken);

    /// <summary>Navigates playback.</summary>
    Task<McpPlaybackResult> NavigatePlaybackAsync(McpPlaybackNavigationRequest request, CancellationToken cancellationToken);
}

/// <summary>Reads and controls owned recordings.</summary>
public interface IMcpRecordingHostBridge
{
    /// <summary>Returns the recording state.</summary>
    Task<McpUiDiagnosticsResult> GetRecordingStateAsync(string controlSession, CancellationToken cancellationToken);

    /// <summary>Starts an owned recording.</summary>
    Task<McpUiDiagnosticsResult> StartOwnedRecordingAsync(McpRecordingStartRequest request, CancellationToken cancellationToken);

    /// <summary>Stops an owned recording.</summary>
    Task<McpUiDiagnosticsResult> StopOwnedRecordingAsync(
        string controlSession,
        string operationId,
        string handle,
        CancellationToken cancellationToken);

    /// <summary>Returns an owned recording result.</summary>
    Task<McpUiDiagnosticsResult> GetOwnedRecordingAsync(
        string controlSession,
        string handle,
        int waitForTerminalMs,
        CancellationToken cancellationToken);

    /// <summary>Returns an owned recording status.</summary>
    Task<McpUiDiagnosticsResult> GetOwnedRecordingStatusAsync(
        string handle,
        int waitForTerminalMs,
        CancellationToken cancellationToken);
}

/// <summary>Starts, reads, and cancels application jobs.</summary>
public interface IMcpApplicationJobHostBridge
{
    /// <summary>Starts an application job.</summary>
    Task<McpUiDiagnosticsResult> StartApplicationJobAsync(McpApplicationJobRequest request, CancellationToken cancellationToken);

    /// <summary>Returns an application job result.</summary>
    Task<McpUiDiagnosticsResult> GetApplicationJobAsync(
        string controlSession,
        string handle,
        int waitForTerminalMs,
        CancellationToken cancellationToken);

    /// <summary>Cancels an application job.</summary>
    Task<McpUiDiagnosticsResult> CancelApplicationJobAsync(
        string controlSession,
        string operationId,
        string handle,
        CancellationToken cancellationToken);

    /// <summary>Returns an application job status.</summary>
    Task<McpUiDiagnosticsResult> GetApplicationJobStatusAsync(
        string handle,
        int waitForTerminalMs,
        CancellationToken cancellationToken);
}

/// <summary>Reads and applies canvas changes.</summary>
public interface IMcpCanvasHostBridge
{
    /// <summary>Returns the canvas state.</summary>
    Task<McpUiDiagnosticsResult> GetCanvasStateAsync(CancellationToken cancellationToken);

    /// <summary>Applies a canvas request.</summary>
    Task<McpUiDiagnosticsResult> ApplyCanvasAsync(McpCanvasApplyRequest request, CancellationToken cancellationToken);

    /// <summary>Returns a canvas operation result.</summary>
    Task<McpUiDiagnosticsResult> GetCanvasOperationAsync(
        string handle,
        int waitForTerminalMs,
        CancellationToken cancellationToken);
}

/// <summary>Outcome of a canvas apply request.</summary>
public enum McpCanvasApplyState
{
    /// <summary>All changes were committed.</summary>
    Committed,

    /// <summary>Changes were rolled back.</summary>
    RolledBack,

    /// <summary>The request was rejected.</summary>
    Rejected,

    /// <summary>The request failed or applied only partially.</summary>
    FailedOrPartial,

    CleanupConfirmedFailure = RolledBack,
    NoMutation = Rejected,
    UnresolvedFailure = FailedOrPartial,
    Partial = FailedOrPartial,
}
