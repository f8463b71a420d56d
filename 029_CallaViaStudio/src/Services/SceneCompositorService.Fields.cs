using System.Diagnostics;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Bridge;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Compositor;

namespace CallaVia.Studio.Services;

public sealed partial class SceneCompositorService
{
    private const int InstrSinkSlots = 8;

    private readonly RecordingScene _scene = new();
    private readonly OutputAnimationClock _outputClock = new(CanvasFps);

    private readonly Lock _initLock = new();
    private readonly Lock _videoSinkLock = new();
    private readonly Lock _previewLifecycleLock = new();
    private readonly Lock _calibrationPreviewLock = new();
    // One owner of the canvas renderer at a time: initialization, reconfiguration, recovery.
    private readonly SemaphoreSlim _rendererOwnership = new(1, 1);
    private readonly TaskCompletionSource _disposeCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly List<OutputSinkLease<IGpuOutputSink>> _videoSinks = [];
    private readonly List<OutputSinkLease<IGpuOutputSink>> _sharedVideoSinks = [];
    private readonly HashSet<OutputSinkLease<IGpuOutputSink>> _drainingCanvasSinks = [];
    private readonly List<D3D11SceneRendererFactory> _retiredCanvasOwners = [];
    private readonly List<D3D11SceneRendererFactory> _failedCanvasOwners = [];

    // Per-tick scratch indexed by sink position; grown with the sink list by the render driver.
    private bool[] _videoSinkCpuReadbackScratch = [];
    private bool[] _admittedVideoSinkCpuReadbackScratch = [];
    private bool[] _admittedVideoSinkNewFrameScratch = [];

    private readonly double[] _instrSinkSlotMs = new double[InstrSinkSlots];
    private readonly int[] _instrSinkSlotCount = new int[InstrSinkSlots];
    private readonly double[] _instrTickSinkMs = new double[InstrSinkSlots];
    private readonly RenderDriverTimingHistory _renderDriverTimingHistory = new();
    private readonly RenderDriverSlowTickLog _slowTickLog = new(5_000_000_000L);

    /// <summary>The scene every output of this compositor renders.</summary>
    public RecordingScene Scene => _scene;

    /// <summary>The current canvas renderer; null until the canvas exists.</summary>
    public ISceneRenderer? Renderer => _renderer;

    public SceneGraphBridge? Bridge => _bridge;

    /// <summary>The canvas size in pixels.</summary>
    public (int Width, int Height) RenderSize => (_width, _height);

    /// <summary>Render-driver frames completed so far.</summary>
    public long CompletedFrameCount => Interlocked.Read(ref _completedFrameCount);

    // The output animation clock is the compositor's own: the engine hands it the scene's
    // animations, transitions and playback state.
    public SceneAnimationStore? OutputAnimationStore
    {
        get => _outputClock.AnimationStore;
        set => _outputClock.AnimationStore = value;
    }

    public void PrepareOutputSceneTransition(TimeSpan delay) => _outputClock.PrepareForSceneTransition(delay);

    public void ResetOutputSceneAnimationClock() => _outputClock.ResetSceneAnimationClock();

    public void ApplyOutputPlaybackState(SceneAnimationStore? store, AnimationPlaybackState state) =>
        _outputClock.ApplyPlaybackState(store, state);

    /// <summary>True while any encoded output sink (own or shared) is registered on the canvas.</summary>
    public bool HasActiveVideoSinks
    {
        get
        {
            using var _ = _videoSinkLock.EnterScope();
            return _videoSinks.Count != 0 || _sharedVideoSinks.Count != 0;
        }
    }

    private void EnsureVideoSinkScratch(int sinkCount)
    {
        if (_videoSinkCpuReadbackScratch.Length >= sinkCount) return;
        _videoSinkCpuReadbackScratch = new bool[sinkCount];
        _admittedVideoSinkCpuReadbackScratch = new bool[sinkCount];
        _admittedVideoSinkNewFrameScratch = new bool[sinkCount];
    }

    /// <summary>Fails a caller once the render driver has stopped on a terminal failure.</summary>
    internal void ThrowIfRenderDriverFailed()
    {
        if (Volatile.Read(ref _renderDriverFailure) is { } failure)
            throw new InvalidOperationException("The compositor render driver stopped after a terminal failure.", failure);
    }

    private static double InstrMs(long startTimestamp, long endTimestamp) =>
        (endTimestamp - startTimestamp) * 1000.0 / Stopwatch.Frequency;

    private static Exception MergeTerminalFailure(Exception? existing, Exception failure) =>
        existing is null ? failure : new AggregateException(existing, failure).Flatten();

    // Failures the render driver must not swallow: native GPU output faults and exhausted memory.
    private static bool IsTerminalRenderFailure(Exception failure) => failure switch
    {
        OutOfMemoryException or GpuOutputNativeFailureException => true,
        AggregateException aggregate => aggregate.InnerExceptions.Any(IsTerminalRenderFailure),
        _ => false,
    };

    private void LogInstrumentation()
    {
        var frames = Math.Max(1, _instrFrames);
        DiagnosticsLogger.Log(nameof(SceneCompositorService),
            $"driver avg over {frames} ticks: render={_instrRenderMs / frames:0.00} projections={_instrProjectionMs / frames:0.00} " +
            $"admission={_instrAdmissionMs / frames:0.00} convert={_instrConvertMs / frames:0.00} sinks={_instrSinkMs / frames:0.00} " +
            $"endFrame={_instrEndFrameMs / frames:0.00} max={_instrTickMaxMs:0.00}ms");
        _instrRenderMs = _instrProjectionMs = _instrAdmissionMs = _instrConvertMs = _instrSinkMs = _instrEndFrameMs = _instrTickMaxMs = 0;
        _instrFrames = 0;
        Array.Clear(_instrSinkSlotMs);
        Array.Clear(_instrSinkSlotCount);
    }
}
