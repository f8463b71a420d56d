/*
 * Acts as the single host-side entry point for MCP tool calls into the Studio, forwarding each
 * call to a per-area service or controller. The constructor builds the document, slide, motion,
 * workspace, playback and composition services around one shared McpDocumentMutationService, so
 * they all track the same active document. It also wires the compositor to that service's token.
 * Canvas, application-job and recording controllers are attached afterwards through one-shot
 * Initialize methods; until then, their calls return fixed error results. UI-thread helpers
 * marshal work through the Avalonia dispatcher, and DisposeAsync tears the three controllers down
 * in order while collecting their failures.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Avalonia.Threading;
using SkiaSharp;
using CallaVia.Studio.Core.Settings;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Interfaces;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Mcp.StudioControl;
using CallaVia.Studio.Mcp.UiDiagnostics;
using CallaVia.Studio.Domain.Slides.Motion;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Project;
using CallaVia.Studio.Services.Mcp.Assets;
using CallaVia.Studio.Services.Recording;
using CallaVia.Studio.Services.Mcp.UiDiagnostics;
using CallaVia.Studio.Services.Settings;

namespace CallaVia.Studio.Services.Mcp;

/// <summary>Implements <see cref="IMcpCanvasHostBridge"/> using the active Studio view model.</summary>
public sealed class McpStudioBridge :
    IMcpCanvasHostBridge, IMcpHostBridge, IMcpWorkspaceHostBridge, IMcpPlaybackHostBridge,
    IMcpAssetCatalogHostBridge, IMcpFontHostBridge, IMcpMotionBatchHostBridge,
    IMcpFrameSnapshotHostBridge, IMcpCompositionHostBridge, IMcpStudioOverviewHostBridge,
    IMcpStudioSettingsHostBridge, IMcpRecordingPathSettingsHostBridge, IMcpRecordingHostBridge,
    IMcpApplicationJobHostBridge, IAsyncDisposable
{
    /// <summary>
    /// Set once by InitializeApplicationJobs; while null, every application-job call returns the
    /// APPLICATION_JOB_UNAVAILABLE error.
    /// </summary>
    private McpApplicationJobController? _applicationJobs;
    /// <summary>
    /// Set once by InitializeCanvasControl; while null, canvas calls return
    /// CANVAS_CONTROL_UNAVAILABLE.
    /// </summary>
    private McpCanvasController? _canvas;
    private readonly ProjectViewModel _projectVm;
    private readonly SceneCompositorService _compositor;
    private readonly UndoableSceneOperationsBridge _undoBridge;
    private readonly McpMotionDocumentService _motion;
    private readonly McpSlideDocumentService _slides;
    private readonly McpMotionAssetService _motionAssets;
    private readonly McpWorkspaceService _workspace;
    private readonly McpPlaybackService _playback;
    private readonly McpCompositionContextService _composition;
    /// <summary>
    /// Invoked on every GetStudioOverview call to add a fresh runtime observation to the result.
    /// </summary>
    private readonly Func<McpStudioRuntimeObservation> _captureStudioRuntime;
    private readonly McpSettingsMutationService<GeneralSettingsSnapshot, GeneralSettingsChange> _settings;
    private readonly McpSettingsMutationService<RecordingPathSettingsSnapshot, RecordingPathChange> _recordingPath;
    /// <summary>
    /// Set once by InitializeRecordingControl; while null, recording calls return
    /// RECORDING_CONTROL_UNAVAILABLE.
    /// </summary>
    private McpRecordingController? _recordings;

    /// <summary>
    /// One-shot setup: a second call throws. The controller gets a delegate rather than the current
    /// document, so it reads ActiveDocument at each use and follows later document switches.
    /// </summary>
    internal void InitializeApplicationJobs(
        McpUiDiagnosticsBridge? authority,
        IEnumerable<McpApplicationJobHandler> handlers)
    {
        if (_applicationJobs != null) throw new InvalidOperationException("Application jobs are already initialized.");
        _applicationJobs = new McpApplicationJobController(this, () => _projectVm.ActiveDocument, authority, handlers);
    }
    /// <summary>
    /// The null-conditional plus ?? pattern here and below turns an uninitialized controller into a
    /// completed error task instead of a NullReferenceException.
    /// </summary>
    public Task<McpUiDiagnosticsResult> StartApplicationJobAsync(McpApplicationJobRequest request, CancellationToken cancellationToken)
        => _applicationJobs?.StartAsync(request, cancellationToken) ?? UnavailableApplicationJobs();
    public Task<McpUiDiagnosticsResult> GetApplicationJobAsync(
        string controlSession, string handle, int waitForTerminalMs, CancellationToken cancellationToken)
        => _applicationJobs?.GetAsync(controlSession, handle, waitForTerminalMs, cancellationToken)
            ?? UnavailableApplicationJobs();
    public Task<McpUiDiagnosticsResult> CancelApplicationJobAsync(
        string controlSession, string operationId, string handle, CancellationToken cancellationToken)
        => _applicationJobs?.CancelAsync(controlSession, operationId, handle, cancellationToken)
            ?? UnavailableApplicationJobs();
    public Task<McpUiDiagnosticsResult> GetApplicationJobStatusAsync(
        string handle, int waitForTerminalMs, CancellationToken cancellationToken)
        => _applicationJobs?.StatusAsync(handle, waitForTerminalMs, cancellationToken) ?? UnavailableApplicationJobs();
    /// <summary>
    /// Called from DisposeAsync; completes immediately when job control was never initialized.
    /// </summary>
    internal ValueTask DisposeApplicationJobsAsync()
        => _applicationJobs?.DisposeAsync() ?? ValueTask.CompletedTask;
    private static Task<McpUiDiagnosticsResult> UnavailableApplicationJobs()
        => Task.FromResult(McpUiDiagnosticsResult.Error("APPLICATION_JOB_UNAVAILABLE", "This host has no application job handlers."));

    /// <summary>
    /// Builds the canvas state from the recorder's requested size plus the native device geometry.
    /// Native width, height and generation stay null when the compositor has no D3D11 device.
    /// </summary>
    internal static McpCanvasConfiguration CaptureCanvasConfiguration(
        RecordSettingsViewModel settings, SceneCompositorService compositor, MediaCaptureServiceProvider provider)
    {
        int? nativeWidth = null, nativeHeight = null; long? generation = null;
        if (compositor.D3D11Device is { } device)
        {
            var geometry = device.CanvasGeometrySnapshot;
            nativeWidth = geometry.Width; nativeHeight = geometry.Height; generation = geometry.Sequence;
        }
        // Cleanup counts as confirmed only when both the capture provider and the compositor
        // report it.
        var cleanup = provider.CanvasReconfigurationCleanupConfirmed && compositor.CanvasReconfigurationCleanupConfirmed;
        // A resolution apply in progress in the settings view model overrides whatever phase the
        // compositor reports.
        var phase = settings.IsApplyingCanvasResolution ? "applying" : compositor.CanvasReconfigurationPhase;
        // Example: compositor reports "idle" but the provider has not confirmed cleanup, so the
        // phase becomes "cleanup_pending" rather than "idle".
        if (phase == "idle" && !cleanup) phase = "cleanup_pending";
        // The final flag is true only when both native dimensions are known and positive. With no
        // device, both are null, so the flag is false.
        return new McpCanvasConfiguration(
            settings.RecorderConfiguration.Width,
            settings.RecorderConfiguration.Height,
            settings.CanvasConfigurationRevision,
            new McpCanvasNativeState(
                nativeWidth, nativeHeight, generation, cleanup, phase,
                nativeWidth is > 0 && nativeHeight is > 0));
    }

    /// <summary>
    /// One-shot like the other Initialize methods. The capture and apply delegates let the
    /// controller read and change the native canvas without depending on the view model directly.
    /// </summary>
    internal void InitializeCanvasControl(
        Func<McpCanvasConfiguration> capture,
        Func<int, int, Func<bool>, CancellationToken, Task<McpCanvasApplyOutcome>> apply,
        McpUiDiagnosticsBridge? authority)
    {
        if (_canvas != null) throw new InvalidOperationException("Canvas control is already initialized.");
        _canvas = new McpCanvasController(this, capture, apply, authority);
    }

    public Task<McpUiDiagnosticsResult> GetCanvasStateAsync(CancellationToken cancellationToken)
        => _canvas?.StateAsync(cancellationToken) ?? UnavailableCanvas();

    public Task<McpUiDiagnosticsResult> ApplyCanvasAsync(McpCanvasApplyRequest request, CancellationToken cancellationToken)
        => _canvas?.ApplyAsync(request, cancellationToken) ?? UnavailableCanvas();

    public Task<McpUiDiagnosticsResult> GetCanvasOperationAsync(string handle, int waitForTerminalMs, CancellationToken cancellationToken)
        => _canvas?.GetAsync(handle, waitForTerminalMs, cancellationToken) ?? UnavailableCanvas();

    private static Task<McpUiDiagnosticsResult> UnavailableCanvas()
        => Task.FromResult(McpUiDiagnosticsResult.Error("CANVAS_CONTROL_UNAVAILABLE", "This host has no configured native canvas controller."));

    /// <summary>
    /// Order matters: the document service is created first and shared. The undo bridge needs
    /// _slides, _motionAssets needs _motion, and _composition reads _playback.GetState, so each
    /// dependency is assigned before its consumer.
    /// </summary>
    public McpStudioBridge(ProjectViewModel projectVm, SceneCompositorService compositor,
        PresentationWorkspace workspace, AnimationPlaybackController playback, ISlideNavigator navigator,
        Func<McpStudioRuntimeObservation> captureStudioRuntime,
        Func<GeneralSettingsService> getGeneralSettings, Func<RecordingPathSettingsService> getRecordingPath)
    {
        _projectVm = projectVm ?? throw new ArgumentNullException(nameof(projectVm));
        _captureStudioRuntime = captureStudioRuntime ?? throw new ArgumentNullException(nameof(captureStudioRuntime));
        // Both settings services keep at most 1024 receipts and 16 MiB of receipts in total. The
        // per-receipt limit is 16 KiB here and 4 MiB for recording paths; the parser delegate
        // turns each request's JSON value into a typed change.
        _settings = new McpSettingsMutationService<GeneralSettingsSnapshot, GeneralSettingsChange>(
            getGeneralSettings,
            request => StudioSettingsValueParser.ParseGeneral(request.SectionId, request.FieldId, request.ValueJson),
            receiptCapacity: 1024, receiptByteCapacity: 16 * 1024 * 1024, maximumReceiptBytes: 16 * 1024);
        _recordingPath = new McpSettingsMutationService<RecordingPathSettingsSnapshot, RecordingPathChange>(
            getRecordingPath,
            request => StudioSettingsValueParser.ParseRecordingPath(request.SectionId, request.FieldId, request.ValueJson),
            receiptCapacity: 1024, receiptByteCapacity: 16 * 1024 * 1024, maximumReceiptBytes: 4 * 1024 * 1024);
        ArgumentNullException.ThrowIfNull(compositor);
        _compositor = compositor;
        var documents = new McpDocumentMutationService(() => projectVm.ActiveDocument);
        // The compositor takes its document identity from the same token source the MCP services
        // use, so rendered frames and MCP revisions share one identity.
        compositor.WireDocumentIdentitySource(documents.Token);
        _slides = new McpSlideDocumentService(documents);
        _undoBridge = new UndoableSceneOperationsBridge(projectVm, _slides);
        _motion = new McpMotionDocumentService(documents);
        _motionAssets = new McpMotionAssetService(this, _motion, null);
        _workspace = new McpWorkspaceService(workspace, documents);
        // GetMotionContext is passed as a method group, so playback reads the motion context
        // lazily through _motion at each use.
        _playback = new McpPlaybackService(projectVm, playback, navigator, GetMotionContext);
        _composition = new McpCompositionContextService(documents, _playback.GetState);
    }

    /// <summary>
    /// Settings reads and receipt lookups are delegated unchanged; idempotency keys index receipts
    /// kept by the mutation service.
    /// </summary>
    public GeneralSettingsSnapshot GetStudioSettings() => _settings.GetState();
    public McpStudioSettingsOperation<GeneralSettingsSnapshot> GetStudioSettingsOperation(string idempotencyKey)
        => _settings.GetReceipt(idempotencyKey);
    public McpStudioSettingsOperation<GeneralSettingsSnapshot> ApplyStudioSettings(
        McpStudioSettingsRequest request, CancellationToken cancellationToken)
        => _settings.Apply(request, cancellationToken);
    public RecordingPathSettingsSnapshot GetRecordingPathSettings() => _recordingPath.GetState();
    public McpStudioSettingsOperation<RecordingPathSettingsSnapshot> GetRecordingPathSettingsOperation(string idempotencyKey)
        => _recordingPath.GetReceipt(idempotencyKey);
    public McpStudioSettingsOperation<RecordingPathSettingsSnapshot> ApplyRecordingPathSettings(
        McpStudioSettingsRequest request, CancellationToken cancellationToken)
        => _recordingPath.Apply(request, cancellationToken);

    /// <summary>
    /// Assembles a bounded summary of the Studio state. Document and playback sections stay null
    /// when no document is active; the workspace summary, version, OS and runtime observation are
    /// always included.
    /// </summary>
    public McpStudioOverview GetStudioOverview()
    {
        var workspace = _workspace.GetSnapshot();
        McpStudioDocumentObservation? document = null;
        McpPlaybackState? playback = null;
        if (_projectVm.ActiveDocument is not null)
        {
            var context = _motion.GetContext();
            var project = _projectVm.Project;
            // The active scene is null when the context has no active slide id or no scene matches
            // it. Width, height and scene element counts then fall back to null or zero.
            var active = project.Scenes.FirstOrDefault(item => context.ActiveSlideId.HasValue && item.Metadata.Id == context.ActiveSlideId.Value);
            var title = context.Title ?? string.Empty;
            // Keeps at most 256 UTF-16 chars of the title. If the cut would end on a high
            // surrogate, it drops one more char so a surrogate pair is never split. Example: a
            // 300-char title with a high surrogate at index 255 yields 255 chars, and the
            // truncation flag is true.
            var titleUtf8Length = title.Length > 256 ? 256 : title.Length;
            if (titleUtf8Length > 0 && char.IsHighSurrogate(title[titleUtf8Length - 1])) titleUtf8Length--;
            // Pinned elements are listed before the active scene's own elements, each tagged with
            // its visibility kind.
            var candidateElements = project.PinnedElements.Select(element => (Element: element, Visibility: "pinned"))
                .Concat((active?.Elements.AsEnumerable() ?? Array.Empty<SceneElement>()).Select(element => (Element: element, Visibility: "scene")));
            // Take(64) runs before the id filter, so rejected entries still use up slots and fewer
            // than 64 elements may be returned. Ids must be 1 to 192 chars with no control
            // characters; enum values outside the defined set are reported as "unknown".
            var elements = ImmutableArray.ToImmutableArray(candidateElements
                .Take(64)
                .Where(item => item.Element.Id is { Length: > 0 and <= 192 } &&
                    !item.Element.Id.Any(char.IsControl))
                .Select(item => new McpStudioElementObservation(
                    item.Element.Id,
                    Enum.IsDefined(item.Element.Type) ? item.Element.Type.ToString() : "unknown",
                    item.Visibility,
                    item.Element.LayerHint,
                    item.Element.IsVisible)));
            // The last argument marks the element list as incomplete whenever the total of scene
            // and pinned elements exceeds what was emitted. Example: 50 pinned plus 30 scene
            // elements gives 80 > 64, so it is true; elements dropped by the id filter also set
            // it. Non-finite slide sizes are reported as null.
            document = new McpStudioDocumentObservation(
                context.DocumentToken, context.Revision, title[..titleUtf8Length], titleUtf8Length != title.Length,
                context.Slides.Count, context.ActiveSlideId,
                active is not null && double.IsFinite(active.Metadata.Size.Width) ? active.Metadata.Size.Width : null,
                active is not null && double.IsFinite(active.Metadata.Size.Height) ? active.Metadata.Size.Height : null,
                active?.Elements.Count ?? 0, project.PinnedElements.Count, elements,
                (active?.Elements.Count ?? 0) + project.PinnedElements.Count > elements.Length);
            playback = _playback.GetState();
        }

        // The version comes from the MCP server assembly, or "unknown" when it has none. The OS
        // name is one of windows, macos, linux or unknown, and a fixed list of nine names is
        // passed as the last argument.
        return new McpStudioOverview(
            typeof(McpServerHost).Assembly.GetName().Version?.ToString() ?? "unknown",
            OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : "unknown",
            new McpStudioWorkspaceObservation(workspace.WorkspaceRevision, workspace.Documents.Count,
                workspace.Documents.Count(item => item.IsDirty), workspace.ActiveDocumentToken),
            document, playback, _captureStudioRuntime(),
            ImmutableArray.Create("deviceAvailability", "sourceFrames", "audioSignal", "effectiveEncoder",
                "perOutputSessions", "virtualCamera", "ndi", "license", "settingsDurability"));
    }

    public McpWorkspaceSnapshot GetProjectWorkspace() => _workspace.GetSnapshot();
    public McpFontPage ListFonts(string? filter, int offset, int limit) => McpFontService.List(filter, offset, limit);
    /// <summary>
    /// InvokeOnUiThreadAsync yields a Task of a Task: the outer await waits for the dispatcher to
    /// start the workspace operation on the UI thread, and the inner await waits for that operation
    /// to finish.
    /// </summary>
    public async Task<McpWorkspaceResult> ExecuteProjectWorkspaceAsync(McpWorkspaceRequest request, CancellationToken cancellationToken)
        => await (await InvokeOnUiThreadAsync(() => _workspace.ExecuteAsync(request, cancellationToken), cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);

    public McpPlaybackState GetPlaybackState() => _playback.GetState();
    public McpPlaybackResult ExecutePlayback(McpPlaybackRequest request, CancellationToken cancellationToken)
        => _playback.Execute(request, cancellationToken);
    public Task<McpPlaybackResult> NavigatePlaybackAsync(
        McpPlaybackNavigationRequest request, CancellationToken cancellationToken)
        => _playback.NavigateAsync(request, cancellationToken);

    public Project Project => _projectVm.Project;
    public IUndoableSceneOperationsBridge UndoableOps => _undoBridge;
    public McpMotionContext GetMotionContext() => _motion.GetContext();
    public JsonElement GetCompositionContext(Guid? slideId, CancellationToken cancellationToken)
        => _composition.GetContext(slideId, cancellationToken);
    public McpMotionApplyResult ApplyGeneratedSlides(
        string documentToken, long expectedRevision, IReadOnlyList<Scene> scenes, CancellationToken cancellationToken)
        => _slides.ApplyGeneratedSlides(documentToken, expectedRevision, scenes, cancellationToken);
    public JsonElement GetMotionScene(Guid slideId, CancellationToken cancellationToken)
        => _motion.GetScene(slideId, cancellationToken);
    public McpMotionApplyResult PatchMotion(McpMotionPatchRequest request, CancellationToken cancellationToken)
        => _motion.Patch(request, cancellationToken);
    public Task<McpMotionApplyResult> ApplyMotionAsync(
        McpMotionApplyRequest request, MotionCompilation compilation, CancellationToken cancellationToken)
        => _motionAssets.ApplyAsync(request, compilation, cancellationToken);
    public Task<McpAssetInfo> ImportMotionAssetAsync(
        string sourceKind, string source, string attribution, CancellationToken cancellationToken)
        => _motionAssets.ImportAsync(sourceKind, source, attribution, cancellationToken);
    public bool ReleaseMotionAsset(string assetRef) => _motionAssets.Release(assetRef);
    public IReadOnlyList<McpAssetInfo> ListTemporaryAssets() => _motionAssets.ListTemporaryAssets();
    public Task<McpDocumentAssetPage> ListDocumentAssetsAsync(
        string documentToken, long expectedRevision, int offset, int limit, CancellationToken cancellationToken)
        => _motionAssets.ListDocumentAssetsAsync(documentToken, expectedRevision, offset, limit, cancellationToken);
    public Task<McpAssetInfo> ReuseDocumentAssetAsync(
        string documentToken, long expectedRevision, string resourceId, CancellationToken cancellationToken)
        => _motionAssets.ReuseDocumentAssetAsync(documentToken, expectedRevision, resourceId, cancellationToken);
    public Task<McpMotionPreviewResult> RenderMotionPreviewAsync(
        MotionCompilation compilation, Scene scene, double timeMs, AnimationPhase phase, int width, int height,
        int releasedClickOrdinal, CancellationToken cancellationToken)
        => _motionAssets.RenderAsync(compilation, scene, timeMs, phase, width, height, releasedClickOrdinal,
            cancellationToken, false);
    public Task<McpMotionPreviewResult> RenderCompositionPreviewAsync(
        MotionCompilation compilation, Scene scene, double timeMs, AnimationPhase phase, int width, int height,
        int releasedClickOrdinal, CancellationToken cancellationToken)
        => _motionAssets.RenderAsync(compilation, scene, timeMs, phase, width, height, releasedClickOrdinal,
            cancellationToken, true);
    public Task<McpMotionPreviewResult> RenderMotionTransitionPreviewAsync(
        MotionCompilation compilation, McpMotionTransitionPreviewRequest request, CancellationToken cancellationToken)
        => _motionAssets.RenderTransitionAsync(compilation, request, cancellationToken);
    public Task<McpMotionBatchResult> RenderMotionBatchAsync(
        MotionCompilation compilation, McpMotionBatchRequest request, CancellationToken cancellationToken)
        => _motionAssets.RenderBatchAsync(compilation, request, cancellationToken);
    public Task<McpMotionVideoResult> ExportMotionVideoAsync(
        MotionCompilation compilation, McpMotionVideoRequest request, CancellationToken cancellationToken)
        => _motionAssets.ExportVideoAsync(compilation, request, cancellationToken);
    /// <summary>
    /// Returns null when the compositor's renderer cannot take preview snapshots, or when the
    /// snapshot carries no frame. The request's expectations are forwarded so the renderer can
    /// match a frame against document, revision, slide, playback generation, phase and time.
    /// </summary>
    public async Task<McpFrameSnapshot?> CapturePreviewFrameAsync(
        McpFrameSnapshotRequest request, CancellationToken cancellationToken)
    {
        if (_compositor.Renderer is not IPreviewSnapshotService evidence) return null;
        // Phase names match case-insensitively. A string that is not an AnimationPhase name makes
        // Enum.Parse throw instead of returning null.
        var phase = request.Phase is null ? (AnimationPhase?)null :
            Enum.Parse<AnimationPhase>(request.Phase, ignoreCase: true);
        var expectation = new PreviewFrameExpectation(
            request.DocumentToken, request.ExpectedRevision, request.SlideId,
            request.ExpectedPlaybackGeneration, phase,
            request.TimeMs is { } nativeTimeMs ? TimeSpan.FromMilliseconds(nativeTimeMs) : null,
            request.AllowTransition, request.AfterFrameId);
        var snapshot = await evidence.CaptureSnapshotAsync(
            new PreviewSnapshotRequest(
                request.Width, request.Height, expectation, request.TimeoutMs),
            cancellationToken).ConfigureAwait(false);
        if (snapshot?.Frame is not { } native) return null;
        var content = native.Content;
        // The returned identity describes the frame that was actually rendered, taken from the
        // native content, not from the request. The phase is lowercased, and the transition part
        // stays null when the frame is not mid-transition.
        return new McpFrameSnapshot(snapshot.Png, new McpFrameIdentity(
            content.DocumentToken, content.Revision, content.SlideId,
            content.SourceEpoch, native.FrameId, native.Audience.ToString(),
            native.RenderStartedQpc, native.RenderCompletedQpc,
            content.PlaybackGeneration, content.Phase.ToString().ToLowerInvariant(),
            content.Time.TotalMilliseconds, content.ReleasedClickOrdinal,
            content.Transition is { } transition
                ? new McpFrameTransitionIdentity(
                    transition.FromSlideId, transition.ToSlideId,
                    transition.Progress, transition.Type)
                : null));
    }

    /// <summary>
    /// Checks the token before queueing and again when the dispatcher runs the delegate. A cancel
    /// that arrives while the work waits in the queue skips the action and faults the returned
    /// task; once the action starts, this method does not interrupt it.
    /// </summary>
    public Task<T> InvokeOnUiThreadAsync<T>(Func<T> action, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            ct.ThrowIfCancellationRequested();
            return action();
        }).GetTask();
    }

    /// <summary>
    /// Same two-stage cancellation check as the generic overload, for actions without a result.
    /// </summary>
    public Task InvokeOnUiThreadAsync(Action action, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            ct.ThrowIfCancellationRequested();
            action();
        }).GetTask();
    }

    /// <summary>
    /// Returns null for a null scene. Non-positive sizes default to 1280x720, and every size is
    /// clamped to 16..4096; example: width 0 becomes 1280, 10000 becomes 4096, and 5 becomes 16.
    /// Rendering runs on the UI thread.
    /// </summary>
    public async Task<byte[]?> RenderSlideThumbnailPngAsync(Scene scene, int width, int height, CancellationToken ct)
    {
        if (scene is null) return null;
        var w = Math.Clamp(width <= 0 ? 1280 : width, 16, 4096);
        var h = Math.Clamp(height <= 0 ? 720 : height, 16, 4096);
        return await InvokeOnUiThreadAsync(() =>
        {
            // Renderers created during this one render are collected here and disposed in the
            // finally block, so nothing is kept between thumbnails.
            var cache = new Dictionary<SceneElement, IDirectCanvasRenderer>();
            // Passed to the renderer together with the cache; sized up front to the scene's
            // element count.
            var handledThisFrame = new List<SceneElement>(scene.Elements.Count);
            try
            {
                // The inner render gets CancellationToken.None, so ct only matters before the
                // UI-thread work starts.
                using var image = SlideThumbnailRenderer.RenderToSKImage(
                    scene, w, h, cache, handledThisFrame, CancellationToken.None);
                // A render that produces no image yields null rather than an empty byte array.
                if (image == null) return null;
                using var png = image.Encode(SKEncodedImageFormat.Png, quality: 90);
                return png?.ToArray();
            }
            finally
            {
                // Runs even when rendering or encoding throws, so every renderer created for this
                // thumbnail is disposed.
                foreach (var renderer in cache.Values) renderer.Dispose();
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Non-positive targets are passed on as 0; positive ones are clamped to 16..7680 wide and
    /// 16..4320 high before reaching the snapshot service.
    /// </summary>
    public Task<byte[]?> CapturePreviewFullPngAsync(int targetWidth, int targetHeight, CancellationToken ct)
    {
        var w = targetWidth <= 0 ? 0 : Math.Clamp(targetWidth, 16, 7680);
        var h = targetHeight <= 0 ? 0 : Math.Clamp(targetHeight, 16, 4320);

        if (_compositor.Renderer is IPreviewSnapshotService snap)
        {
            return snap.CaptureSnapshotPngAsync(w, h, ct);
        }

        // Without a snapshot-capable renderer, the result is a completed null rather than an
        // error.
        return Task.FromResult<byte[]?>(null);
    }

    /// <summary>
    /// One-shot setup: a second call throws. The recording service output may be null; it is handed
    /// to the controller as given, together with the project view model and record settings.
    /// </summary>
    internal void InitializeRecordingControl(
        RecordSettingsViewModel settings,
        IAgentRecordingServiceOutput? recording,
        McpUiDiagnosticsBridge? authority)
    {
        if (_recordings != null) throw new InvalidOperationException("Owned recording control is already initialized.");
        _recordings = new McpRecordingController(this, _projectVm, settings, recording, authority);
    }
    public Task<McpUiDiagnosticsResult> GetRecordingStateAsync(
        string controlSession, CancellationToken cancellationToken)
        => _recordings?.StateAsync(controlSession, cancellationToken) ?? UnavailableRecording();
    public Task<McpUiDiagnosticsResult> StartOwnedRecordingAsync(
        McpRecordingStartRequest request, CancellationToken cancellationToken)
        => _recordings?.StartAsync(request, cancellationToken) ?? UnavailableRecording();
    public Task<McpUiDiagnosticsResult> StopOwnedRecordingAsync(
        string controlSession, string operationId, string handle, CancellationToken cancellationToken)
        => _recordings?.StopAsync(controlSession, operationId, handle, cancellationToken)
            ?? UnavailableRecording();
    public Task<McpUiDiagnosticsResult> GetOwnedRecordingAsync(
        string controlSession, string handle, int waitForTerminalMs, CancellationToken cancellationToken)
        => _recordings?.GetAsync(controlSession, handle, waitForTerminalMs, cancellationToken)
            ?? UnavailableRecording();
    public Task<McpUiDiagnosticsResult> GetOwnedRecordingStatusAsync(
        string handle, int waitForTerminalMs, CancellationToken cancellationToken)
        => _recordings?.StatusAsync(handle, waitForTerminalMs, cancellationToken) ?? UnavailableRecording();
    /// <summary>
    /// Shared fallback for every recording call made before InitializeRecordingControl.
    /// </summary>
    private static Task<McpUiDiagnosticsResult> UnavailableRecording()
        => Task.FromResult(McpUiDiagnosticsResult.Error(
            "RECORDING_CONTROL_UNAVAILABLE", "This host has no configured owned native recording service."));

    /// <summary>
    /// Disposes canvas, then application jobs, then recordings, and attempts each step even if an
    /// earlier one failed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Exception? jobsFailure = null;
        try
        {
            if (_canvas != null) await _canvas.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The canvas failure is held so that jobs and recordings are still disposed.
            jobsFailure = exception;
        }
        try { await DisposeApplicationJobsAsync().ConfigureAwait(false); }
        catch (Exception exception) { jobsFailure = jobsFailure is null ? exception : new AggregateException(jobsFailure, exception); }
        try
        {
            if (_recordings != null) await _recordings.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (jobsFailure is not null)
        {
            throw new AggregateException(jobsFailure, exception);
        }
        if (jobsFailure is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(jobsFailure).Throw();
    }
}
