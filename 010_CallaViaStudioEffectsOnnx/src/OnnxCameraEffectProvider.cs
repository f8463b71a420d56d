/*
 * Decides whether ONNX-based background removal can run on this machine and hands out stages that
 * run it. ProbeAvailability first checks for the bundled model under the models root, then forces
 * the native library to load through a process-wide lazy value, and caches its answer on the
 * instance. On the first successful probe it also starts a background prewarm of the model.
 * CreateStage builds an OnnxNativeStage on the same model path, and ClearSessions forwards a
 * session reset to the native side, logging failures rather than throwing them.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using CallaVia.Studio.Effects.Abstractions;
using CallaVia.Studio.Effects.Onnx.Native;
using CallaVia.Studio.Effects.Onnx.Stages;

namespace CallaVia.Studio.Effects.Onnx;

/// <summary>ONNX Runtime (MediaPipe) camera-effect provider — Windows, Linux and macOS.</summary>
public sealed class OnnxCameraEffectProvider : ICameraEffectProvider
{
    /// <summary>Bundled model file name.</summary>
    public const string ModelFileName = "mediapipe_selfie_general.onnx";

    /// <summary>
    /// Shared by all provider instances so the native library is loaded once per process; reading
    /// Value runs LoadNativeModule and surfaces its exceptions to the reader.
    /// </summary>
    private static readonly Lazy<nint> NativeModule = new(LoadNativeModule);

    private readonly string _modelsRoot;
    private CameraEffectStatus? _cachedStatus;
    private string? _cachedDetail;
    private bool _prewarmStarted;

    public OnnxCameraEffectProvider() : this(DefaultModelsRoot()) { }

    public OnnxCameraEffectProvider(string modelsRoot)
    {
        _modelsRoot = modelsRoot;
    }

    public string Name => "ONNX (cross-platform)";
    public string Id => "onnx";
    public int Priority => 50;

    public CameraEffectCapabilities Capabilities =>
        CameraEffectCapabilities.BackgroundRemoval
        | CameraEffectCapabilities.VirtualBackground;

    public FrameSurfaceCapabilities AcceptedInputs =>
        FrameSurfaceCapabilities.CpuNv12 | FrameSurfaceCapabilities.CpuBgra32;

    public CameraEffectStatus ProbeAvailability(out string? detail)
    {
        // Both outcomes are cached, so a model or library that appears after the first probe is
        // not noticed by this instance.
        if (_cachedStatus is { } s)
        {
            detail = _cachedDetail;
            return s;
        }

        var modelPath = ResolveModelPath(ModelFileName);
        if (!File.Exists(modelPath))
        {
            _cachedDetail = "Bundled model not found: " + modelPath;
            _cachedStatus = CameraEffectStatus.Unavailable;
            detail = _cachedDetail;
            return _cachedStatus.Value;
        }

        // The filtered exceptions are the ones a missing file, a missing export, a
        // wrong-architecture binary or an unsupported OS raise; any other exception escapes the
        // probe. Only the load's side effect matters here, not the returned handle.
        try
        {
            _ = NativeModule.Value;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or PlatformNotSupportedException)
        {
            _cachedDetail = ex.Message;
            _cachedStatus = CameraEffectStatus.Unavailable;
            detail = _cachedDetail;
            return _cachedStatus.Value;
        }

        // Start warming up the model in the background so the first stage
        // doesn't pay the model-load cost.
        _cachedStatus = CameraEffectStatus.Available;
        _cachedDetail = null;
        detail = null;
        // The instance flag means repeated probes start at most one prewarm; the task is not
        // awaited, so its failures only reach the log.
        if (!_prewarmStarted)
        {
            _prewarmStarted = true;
            var preloadPath = modelPath;
            _ = Task.Run(() =>
            {
                try
                {
                    var sw = Stopwatch.StartNew();
                    var rc = NativeOnnx.Prewarm(preloadPath, out var d);
                    sw.Stop();
                    if (rc < 0)
                        OnnxManagedLog.Write(OnnxNativeStage.Describe(d));
                }
                catch (Exception ex)
                {
                    OnnxManagedLog.Write($"Prewarm failed: {ex}");
                }
            });
        }
        return CameraEffectStatus.Available;
    }

    public ICameraEffectStage CreateStage() =>
        new OnnxNativeStage(ResolveModelPath(ModelFileName));

    private static nint LoadNativeModule()
    {
        var fileName = OperatingSystem.IsWindows() ? "CallaVia.Studio.Core.Native.dll"
            : OperatingSystem.IsLinux() ? "CallaVia.Studio.Core.Native.so"
            : OperatingSystem.IsMacOS() ? "CallaVia.Studio.Core.Native.dylib"
            : throw new PlatformNotSupportedException("ONNX camera effects require Windows, Linux or macOS.");

        // The platform-specific file name is resolved against the application base directory
        // rather than the library search path.
        var module = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, fileName));
        // Fail early if the loaded binary predates the ONNX contract; callers treat
        // this as an unavailable provider.
        string[] requiredExports =
        [
            "vl_onnx_init",
            "vl_onnx_process",
            "vl_onnx_reconfigure",
            "vl_onnx_shutdown",
            "vl_onnx_prewarm",
            "vl_onnx_clear_sessions",
            "vl_onnx_get_diagnostic"
        ];
        // GetExport throws for a missing symbol, so a single absent export makes the whole load
        // fail and the provider report Unavailable.
        foreach (var export in requiredExports)
            _ = NativeLibrary.GetExport(module, export);
        return module;
    }

    public static void ClearSessions()
    {
        try
        {
            var rc = NativeOnnx.ClearSessions(out var d);
            if (rc < 0)
            {
                OnnxManagedLog.Write(OnnxNativeStage.Describe(d));
            }
        }
        catch (Exception ex)
        {
            OnnxManagedLog.Write($"ClearSessions error: {ex}");
        }
    }

    private string ResolveModelPath(string fileName) => Path.Combine(_modelsRoot, fileName);

    private static string DefaultModelsRoot() =>
        Path.Combine(AppContext.BaseDirectory, "models", "onnx");
}
