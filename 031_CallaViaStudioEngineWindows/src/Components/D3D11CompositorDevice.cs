/*
 * Runs a Direct3D 11 compositor device: it keeps the device, the per-canvas GPU resources, the
 * source texture caches and the preview consumer bookkeeping, and renders CPU P010 video frames
 * into a background texture. Per-canvas resources live in one CanvasGeneration object held in a
 * volatile field, and the ref-returning properties alias its fields, so swapping that object
 * redirects every alias at once. Preview consumers and pixel probes are registered under a single
 * lock and read elsewhere through volatile reads. A CPU P010 frame is validated and a media shader
 * resolved first, then uploaded into dynamic Y and UV textures once per frame version, converted
 * into an intermediate target and finally copied to the destination.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Windows.Components
{
    /// <summary>
    /// D3D11 合成渲染器。
    /// 负责设备管理 + 合成管线 + 格式转换。
    /// </summary>
    public sealed partial class D3D11CompositorDevice : IDisposable
    {
        // 当前设备画布尺寸
        private volatile CanvasGeneration _canvas = new(0, 0, 0L);
        private readonly HashSet<CanvasGeneration> _retainedCanvasGenerations = new();

        // GPU 信息
        private string _gpuName = "Unknown";
        /// <summary>
        /// Guards the preview consumer count, the present-request delegate and the probe registry
        /// creation, and is held while the disposed flag is checked, so registrations and releases
        /// cannot interleave with disposal.
        /// </summary>
        private readonly Lock _previewConsumerLock = new();
        private readonly D3D11Nv12ArraySliceTransferTelemetry _nv12ArraySliceTransferTelemetry = new();
        private readonly Dictionary<SourceTextureKey, CachedSourceTexture> _sourceTextureCache = new();
        private readonly Dictionary<int, CachedNv12Textures> _nv12SourceCache = new();
        private readonly Dictionary<int, CachedUyvyTexture> _uyvySourceCache = new();

        /// <summary>
        /// Byte budget for the source caches: 384 × 1024 × 1024 = 402,653,184 bytes.
        /// </summary>
        internal long SourceCacheBudgetBytes { get; set; } = 384L * 1024L * 1024L;
        private readonly object _disposeLock = new();

        /// <summary>
        /// 清屏颜色
        /// </summary>
        public Vortice.Mathematics.Color4 ClearColor { get; set; } = new Vortice.Mathematics.Color4(0f, 0f, 0f, 1f);

        public string CameraCanonShaderOrigin { get; private set; } = "uninitialized";
        /// <summary>
        /// Starts as SDR BGRA8 sRGB premultiplied but each constructor replaces it with the scene
        /// surface chosen by the output colour plan for the given HDR10 settings.
        /// </summary>
        public VideoSurfaceDescriptor SceneSurface { get; } = VideoSurfaceDescriptor.SdrBgra8SrgbFullPremultiplied;
        private readonly Dictionary<int, BgraCopyEntry> _bgraCopyCache = new();
        private readonly Dictionary<int, BgraDirectSrvEntry> _bgraDirectSrvCache = new();
        private readonly Dictionary<int, SharedBgraEntry> _sharedBgraCache = new();
        private readonly Dictionary<int, SharedNv12Output> _sharedOutputs = new();
        private readonly Lock _sharedOutputsLock = new();
        private readonly Dictionary<CallaVia.Studio.Engine.Output.OutputVideoTransform, int> _outputTransformIds = new();
        private readonly Dictionary<int, OutputTransformEntry> _outputTransforms = new();
        private readonly Lock _outputTransformsLock = new();
        private readonly Lock _adapterLuidLock = new();
        private readonly Dictionary<string, VcamFilterChannel> _vcamFilterChannels = new();
        private readonly Lock _vcamFilterLock = new();
        private readonly Engine.Rendering.ElementClipGeometryCache _clipPaths = new();
        private readonly Dictionary<(Studio.Domain.Elements.VectorPathData Path, int Fill), ClipMaskTexture> _clipMasks = new();
        private readonly ID3D11ShaderResourceView[] _clipViews = new ID3D11ShaderResourceView[8];
        private readonly Vector4[] _clipRows = new Vector4[21];

        /// <summary>
        /// 创建 D3D11CompositorDevice。
        /// </summary>
        public D3D11CompositorDevice(Studio.Engine.Output.Hdr10OutputSettings? hdr10Output = null)
        {
            // The HDR10 settings are validated before any field is assigned, so a rejected
            // configuration leaves no partly built device.
            hdr10Output?.ValidateLinearRec709F16Scene();
            _deviceCreationMode = SharedGpuDeviceCreationMode.PreferHardware;
            SceneHdr10Output = hdr10Output;
            SceneSurface = Studio.Engine.Output.OutputColorPlan.Resolve(hdr10Output).SceneSurface;
        }

        /// <summary>
        /// Chains to the public constructor, so a device built for tests always uses the
        /// PreferHardware creation mode.
        /// </summary>
        internal D3D11CompositorDevice(D3D11CompositorDeviceTestHooks testHooks, Studio.Engine.Output.Hdr10OutputSettings? hdr10Output = null) : this(hdr10Output)
        {
            _testHooks = testHooks ?? throw new ArgumentNullException(nameof(testHooks));
        }

        internal D3D11CompositorDevice(SharedGpuDeviceCreationMode deviceCreationMode, Studio.Engine.Output.Hdr10OutputSettings? hdr10Output = null)
        {
            hdr10Output?.ValidateLinearRec709F16Scene();
            // Rejects numeric values cast into the enum that match no named member, since they
            // would otherwise reach device creation unchecked.
            if (!Enum.IsDefined(deviceCreationMode))
            {
                throw new ArgumentOutOfRangeException(nameof(deviceCreationMode));
            }
            _deviceCreationMode = deviceCreationMode;
            SceneHdr10Output = hdr10Output;
            SceneSurface = Studio.Engine.Output.OutputColorPlan.Resolve(hdr10Output).SceneSurface;
        }

        public bool DisableDebugLayer { get; set; }

        /// <summary>
        /// Returns IntPtr.Zero instead of throwing while the device has not been created, so
        /// callers can test for zero.
        /// </summary>
        public nint DeviceNativePointer => _device?.NativePointer ?? IntPtr.Zero;
        public nint ContextNativePointer => _context?.NativePointer ?? IntPtr.Zero;

        // Current display frame source.
        private ID3D11Texture2D? _renderTarget => _currentSceneTarget?.Texture;
        private ID3D11RenderTargetView? _rtv => _currentSceneTarget?.RenderTargetView;
        /// <summary>
        /// Returns a ref into whichever CanvasGeneration object is current when it is read; a ref
        /// taken before _canvas is swapped keeps pointing into the old generation.
        /// </summary>
        private ref ID3D11RenderTargetView? _sceneDrawTarget => ref _canvas.SceneDrawTarget;
        /// <summary>
        /// An explicit scene draw target stored on the canvas takes priority; otherwise drawing
        /// falls back to the current scene target's render target view.
        /// </summary>
        private ID3D11RenderTargetView? SceneDrawTarget =>
            _sceneDrawTarget ?? _rtv;

        /// <summary>Current display frame source texture, not VideoFilter scratch or NV12 staging.</summary>
        public ID3D11Texture2D? RenderTarget => GetSdrSceneTarget(_currentSceneTarget)?.Texture;

        /// <summary>
        /// 获取 D3D11 Device 和 DeviceContext 引用（供其他组件共享同一 GPU 设备）。
        /// 返回值可为 null，表示引擎尚未成功初始化。
        /// </summary>
        public (ID3D11Device? Device, ID3D11DeviceContext? Context) GetD3D11DeviceContext() => (_device, _context);

        /// <summary>
        /// Read with Volatile.Read so the count can be observed without taking the preview consumer
        /// lock; writers change it only inside that lock.
        /// </summary>
        internal int ActivePreviewConsumerCount => Volatile.Read(ref _activePreviewConsumerCount);
        public bool HasPreviewConsumer => ActivePreviewConsumerCount > 0;

        internal CallaVia.Studio.Engine.Windows.Diagnostics.PreviewPixelProbeRegistration? PreviewPixelProbe =>
            Volatile.Read(ref _previewPixelProbes)?.Current;

        internal CallaVia.Studio.Engine.Windows.Diagnostics.PreviewPixelProbeRegistration RegisterPreviewPixelProbe(
            CallaVia.Studio.Engine.Windows.Diagnostics.IPreviewPixelProbe probe)
        {
            lock (_previewConsumerLock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // The registry is created lazily and published with Volatile.Write, so the
                // lock-free PreviewPixelProbe getter sees either null or a fully constructed
                // registry.
                if (_previewPixelProbes == null)
                {
                    Volatile.Write(ref _previewPixelProbes, new CallaVia.Studio.Engine.Windows.Diagnostics.PreviewPixelProbeRegistry());
                }
                return _previewPixelProbes.Register(probe);
            }
        }

        internal IDisposable AcquirePreviewConsumerLease(Action<PreviewFrameSource> callback)
        {
            ArgumentNullException.ThrowIfNull(callback);
            lock (_previewConsumerLock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // Refuses a new lease instead of letting the counter wrap to a negative value,
                // which the release path would then report as underflow.
                if (_activePreviewConsumerCount == int.MaxValue)
                {
                    throw new InvalidOperationException("Preview consumer count overflow.");
                }
                // Adds the callback to the multicast delegate; the lease is built around the same
                // callback instance so release can remove exactly that subscription.
                _previewPresentRequested += callback;
                _activePreviewConsumerCount++;
                return new PreviewConsumerLease(this, callback);
            }
        }

        private void ReleasePreviewConsumer(Action<PreviewFrameSource> callback)
        {
            lock (_previewConsumerLock)
            {
                // After disposal a release is silently ignored, so disposing a lease after the
                // device is gone does not throw.
                if (_disposed) return;
                // A release with no matching acquire is logged and then thrown, because a negative
                // count would make HasPreviewConsumer wrong.
                if (_activePreviewConsumerCount <= 0)
                {
                    DiagnosticsLogger.Error("D3D11CompositorDevice", "Preview consumer counter underflow.");
                    throw new InvalidOperationException("Preview consumer counter underflow.");
                }

                // Delegate removal drops the last matching subscription, so a callback registered
                // by two leases stays subscribed until both are released.
                _previewPresentRequested -= callback;
                _activePreviewConsumerCount--;
            }
        }

        /// <summary>
        /// Each alias below reads _canvas afresh, so reads and writes go straight through to the
        /// current generation's fields and need no copy-back.
        /// </summary>
        private ref ID3D11Texture2D? _staging => ref _canvas.Staging;
        private ref ID3D11Texture2D? _nv12OutY => ref _canvas.Nv12OutY;
        private ref ID3D11UnorderedAccessView? _nv12OutYUav => ref _canvas.Nv12OutYUav;
        private ref ID3D11Texture2D? _nv12OutUV => ref _canvas.Nv12OutUV;
        private ref ID3D11UnorderedAccessView? _nv12OutUVUav => ref _canvas.Nv12OutUVUav;
        private ID3D11ShaderResourceView? _rtSrv => _currentSceneTarget?.LinearView;
        private ID3D11ShaderResourceView? _rtSrgbSrv => _currentSceneTarget?.SrgbView;
        private ref ID3D11Texture2D?[] _nv12StagingYRing => ref _canvas.Nv12StagingYRing;
        private ref ID3D11Texture2D?[] _nv12StagingUVRing => ref _canvas.Nv12StagingUVRing;
        private ref Nv12FrameMetadata[] _nv12StagingMetadata => ref _canvas.Nv12StagingMetadata;
        private ref bool[] _nv12StagingAllowsDrop => ref _canvas.Nv12StagingAllowsDrop;
        private ref int _stagingWriteIdx => ref _canvas.StagingWriteIdx;
        private ref int _cpuReadbackStagedCount => ref _canvas.CpuReadbackStagedCount;
        private ref int _readbackSlot => ref _canvas.ReadbackSlot;
        private ref long _readbackAttemptGeneration => ref _canvas.ReadbackAttemptGeneration;
        private ref Nv12FrameMetadata _currentNv12Metadata => ref _canvas.CurrentNv12Metadata;
        private ref Nv12ReadbackResult _cachedNv12Readback => ref _canvas.CachedNv12Readback;
        private ref byte[]? _nv12ReadbackBuffer => ref _canvas.Nv12ReadbackBuffer;
        private ref Nv12ReadbackStatus _nv12ConversionStatus => ref _canvas.Nv12ConversionStatus;
        private ref long _cpuReadbackEpoch => ref _canvas.CpuReadbackEpoch;
        private ref bool _hasCurrentNv12Conversion => ref _canvas.HasCurrentNv12Conversion;
        private ref ID3D11Texture2D? _transRT_A => ref _canvas.TransRT_A;
        private ref ID3D11Texture2D? _transRT_B => ref _canvas.TransRT_B;
        private ref ID3D11RenderTargetView? _transRTV_A => ref _canvas.TransRTV_A;
        private ref ID3D11RenderTargetView? _transRTV_B => ref _canvas.TransRTV_B;
        private ref ID3D11ShaderResourceView? _transSRV_A => ref _canvas.TransSRV_A;
        private ref ID3D11ShaderResourceView? _transSRV_B => ref _canvas.TransSRV_B;

        /// <summary>
        /// 分离 device 的 recovery 路径（适用于 VCam 模式，或独立预览/硬编输出设备的 device lost 恢复）。
        /// </summary>
        internal static D3D11CompositorDevice ForSiblingOf(D3D11CompositorDevice source)
        {
            ArgumentNullException.ThrowIfNull(source);
            // Uses the public constructor, so the sibling gets PreferHardware mode, the same HDR10
            // settings and debug-layer choice as its source, and keeps a reference to that source.
            return new D3D11CompositorDevice(source.SceneHdr10Output) { SiblingSource = source, DisableDebugLayer = source.DisableDebugLayer };
        }

        internal static D3D11CompositorDevice ForUnpublishedRecoveryCandidate(
            SharedGpuDevice.DeviceLease candidate,
            Studio.Engine.Output.Hdr10OutputSettings? hdr10Output = null)
        {
            ArgumentNullException.ThrowIfNull(candidate);
            // Builds a device tied to an already leased recovery candidate, passing the HDR10
            // settings given by the caller rather than copying them from another device.
            return new D3D11CompositorDevice(hdr10Output) { RecoveryCandidate = candidate };
        }

        private SharedGpuDevice.DeviceLease? RecoveryCandidate { get; init; }

        private D3D11CompositorDevice? SiblingSource { get; init; }

        internal long SourceCacheBytes => _sourceCacheBytes;

        /// <summary>
        /// Sums the entry counts of five source caches; the shared BGRA cache and the shared
        /// outputs are not included.
        /// </summary>
        internal int SourceCacheEntries =>
            _sourceTextureCache.Count + _bgraCopyCache.Count + _nv12SourceCache.Count + _bgraDirectSrvCache.Count + _uyvySourceCache.Count;

        internal long SourceCacheBytesAfterEviction => _sourceCacheBytesAfterEviction;

        internal long SourceCacheOverBudgetBytes
        {
            get
            {
                // Clamped at zero, so a cache under budget reports 0; for example, 420,000,000
                // bytes after eviction against the default budget reports 17,346,816 over.
                return Math.Max(0L, _sourceCacheBytesAfterEviction - SourceCacheBudgetBytes);
            }
        }

        internal long MaxSourceCacheBytes => _maxSourceCacheBytes;

        internal long SourceCacheEvictions => _sourceCacheEvictions;

        internal long Nv12CpuUploadCount => Interlocked.Read(ref _nv12CpuUploadCount);

        private int _width => _canvas.Width;
        private int _height => _canvas.Height;

        public int Width => _width;
        public int Height => _height;

        public ID3D11Device? Device => _device;
        public bool IsAvailable => _device != null;
        public string GpuName => _gpuName;

        internal ID3D11Device? RawDevice => _device;
        internal ID3D11DeviceContext? Context => _context;
        /// <summary>
        /// Each counter adds the standard and HDR intermediate pools, counting a pool that was
        /// never created as zero.
        /// </summary>
        internal long VideoFilterIntermediateSetCreationCount =>
            (_videoFilterIntermediatePool?.SetCreationCount ?? 0) +
            (_hdrVideoIntermediatePool?.SetCreationCount ?? 0);
        internal long VideoFilterIntermediateTextureCreationCount =>
            (_videoFilterIntermediatePool?.TextureCreationCount ?? 0) +
            (_hdrVideoIntermediatePool?.TextureCreationCount ?? 0);
        internal long VideoFilterIntermediateEvictionCount =>
            (_videoFilterIntermediatePool?.EvictionCount ?? 0) +
            (_hdrVideoIntermediatePool?.EvictionCount ?? 0);
        internal int CachedVideoFilterIntermediateResolutionCount =>
            (_videoFilterIntermediatePool?.Count ?? 0) +
            (_hdrVideoIntermediatePool?.Count ?? 0);
        internal long CachedVideoFilterIntermediateBytes =>
            (_videoFilterIntermediatePool?.AllocatedBytes ?? 0L) +
            (_hdrVideoIntermediatePool?.AllocatedBytes ?? 0L);

        internal ID3D11BlendState?        AlphaBlend               => _alphaBlend;
        internal ID3D11PixelShader?       Nv12ToRgbaPS             => _nv12ToRgbaPS;
        internal ID3D11ComputeShader?     CameraPlaneNormalizeCS   => _cameraPlaneNormalizeCS;
        internal ID3D11Buffer?            CameraPlaneCB            => _cameraPlaneCB;

        internal D3D11Nv12ArraySliceTransferSnapshot GetNv12ArraySliceTransferSnapshot() => _nv12ArraySliceTransferTelemetry.GetSnapshot();
        internal ID3D11PixelShader?       ColorCorrectRgbaPS       => _colorCorrectRgbaPS;

        /// <summary>
        /// 设置透视滤镜常量缓冲区（公共 API）。
        /// </summary>
        public void SetFilterParams(CameraFilterConstants filters) => WriteFilterCB(in filters);

        internal unsafe void WriteFilterCB(in CameraFilterConstants filters)
        {
            // Quietly does nothing before the device and filter buffer exist, so callers may set
            // parameters before initialization.
            if (_context == null || _filterCB == null) return;
            // Skips the map/unmap round trip when the constants are byte-for-byte identical to the
            // last upload; float values like 0.0 and -0.0 compare unequal, which only costs one
            // redundant upload.
            if (_hasWrittenFilterCB && BitwiseEqual(in _lastWrittenFilterCB, in filters))
            {
                return;
            }
            // WriteDiscard hands back fresh memory with undefined contents, so the whole struct
            // must be written each time, which Unsafe.Write does.
            var mapped = _context.Map(_filterCB, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
            Unsafe.Write(mapped.DataPointer.ToPointer(), filters);
            _context.Unmap(_filterCB, 0);
            // The cached copy is recorded only after Unmap, so a failed map leaves the previous
            // state and the next call retries the upload.
            _lastWrittenFilterCB = filters;
            _hasWrittenFilterCB = true;
        }

        private static bool BitwiseEqual<T>(in T a, in T b) where T : unmanaged
        {
            // Views each struct as a one-element span and reinterprets it as raw bytes, comparing
            // in place without copying.
            ReadOnlySpan<byte> left = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(in Unsafe.AsRef(in a), 1));
            ReadOnlySpan<byte> right = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(in Unsafe.AsRef(in b), 1));
            return left.SequenceEqual(right);
        }

        /// <summary>
        /// 初始化设备和合成管线
        /// </summary>
        public bool TryInitialize(int width, int height) => TryInitializeCore(width, height, false);

        internal bool TryInitializeUnpublishedRecoveryCandidate(int width, int height) => TryInitializeCore(width, height, unpublishedRecoveryCandidate: true);

        /// <summary>
        /// Returns false when no shader can be resolved or the intermediate render fails, and true
        /// only after the copy into destination succeeds; malformed frames throw from the shader
        /// lookup before any GPU work.
        /// </summary>
        internal bool RenderCpuP010ToBackground(long frameVersion, in FrameData frame, ref CachedNv12Textures? cached, ID3D11Texture2D destination)
        {
            if (!TryResolveCpuP010Shader(in frame, false, out var shader))
            {
                return false;
            }
            // The cache is reallocated when the frame size changes; for 1920×1080 the new entry
            // holds 1920×1080 Y samples and 960×540 UV pairs.
            if (cached == null || cached.Width != frame.Width || cached.Height != frame.Height)
            {
                var replacement = CreateCpuP010Cache(frame.Width, frame.Height);
                // The ref is switched to the replacement before the old entry is disposed, so if
                // disposal throws the caller still holds usable textures.
                var previous = cached;
                cached = replacement;
                previous?.Dispose();
            }
            UploadCpuP010Frame(cached, frameVersion, in frame);
            // Short-circuits: the copy into destination only runs when the conversion produced an
            // intermediate.
            return RenderNv12ToRgbaIntermediate(cached.YSrv.NativePointer, cached.UVSrv.NativePointer, shader, frame.Width, frame.Height, 1f, 1f, false) != null
                && CopyVideoIntermediateToBackground(destination, frame.Width, frame.Height);
        }

        private bool TryResolveCpuP010Shader(in FrameData frame, bool linearHdr, out ID3D11PixelShader? shader)
        {
            shader = null;
            // Format, colour contract and plane geometry problems throw instead of returning
            // false, because they describe the frame rather than the device state.
            if (frame.Format != FrameFormat.P010
                || !Hdr10P010ColorContract.IsSupported(frame.SurfaceDescriptor)
                || !BiPlanarCpuFrameLayout.TryGetRequiredBytes(frame.Width, frame.Height, frame.Stride, frame.SurfaceDescriptor, out int requiredBytes))
            {
                throw new NotSupportedException("CPU P010 media requires exact HDR10 color and complete even bi-planar geometry.");
            }
            // The frame's pointer, size and stride are checked against the required byte count
            // before anything reads the buffer.
            new CpuBiPlanarFrameDescriptor(frame.DataPointer, frame.Width, frame.Height, frame.Stride, requiredBytes, frame.SurfaceDescriptor).Validate();
            // Only after the frame itself is valid does a missing context or an unsupported shader
            // contract turn into a plain false.
            if (_context == null)
            {
                return false;
            }
            if (!D3D11MediaBiPlanarRoutePolicy.IsShaderContractSupported(frame.SurfaceDescriptor, frame.ToneMapParameters, true, linearHdr))
            {
                return false;
            }
            // A null shader here means a supported contract has no compiled shader, which is
            // treated as an error rather than a fallback.
            shader = ResolveMediaBiPlanarShader(frame.SurfaceDescriptor, frame.ToneMapParameters, true, frame.Width, frame.Height, linearHdr);
            if (shader == null)
            {
                throw new InvalidOperationException("The CPU P010 media shader is unavailable.");
            }
            return true;
        }

        private void UploadCpuP010Frame(CachedNv12Textures cached, long frameVersion, in FrameData frame)
        {
            // Uploading is skipped when this frame version is already resident, so re-rendering
            // the same frame costs no CPU-to-GPU copy.
            if (!cached.HasFrame || cached.FrameVersion != frameVersion)
            {
                // HasFrame is cleared first so that if either plane upload throws, the entry is
                // marked empty and the next call uploads again instead of trusting half-written
                // planes.
                cached.HasFrame = false;
                // Both planes copy Width × 2 bytes per row: Y is one 16-bit sample per pixel, and
                // UV is Width/2 pairs of two 16-bit samples, also Width × 2 bytes.
                UploadCpuBiPlanarPlane(cached.YTex, frame.DataPointer, frame.Stride, frame.Width * 2, frame.Height);
                // The UV plane begins right after Stride × Height bytes; for 1920×1080 with a
                // 3840-byte stride it starts at 4,147,200 and spans 540 rows. checked turns an int
                // overflow into an OverflowException instead of a wrong pointer.
                UploadCpuBiPlanarPlane(cached.UVTex, frame.DataPointer + checked(frame.Stride * frame.Height), frame.Stride, frame.Width * 2, frame.Height / 2);
                cached.FrameVersion = frameVersion;
                cached.HasFrame = true;
            }
        }

        /// <summary>
        /// Reuses the entry for this source only when width, height and pixel format all match; any
        /// mismatch replaces it.
        /// </summary>
        private CachedNv12Textures EnsureCpuP010CacheEntry(int sourceId, int width, int height)
        {
            if (_nv12SourceCache.TryGetValue(sourceId, out var cached)
                && cached.Width == width
                && cached.Height == height
                && cached.PixelFormat == VideoPixelFormat.P010)
            {
                return cached;
            }
            // The stale entry leaves the dictionary and the byte total before disposal, keeping
            // _sourceCacheBytes equal to the sum of entries in the dictionary.
            if (cached != null)
            {
                _nv12SourceCache.Remove(sourceId);
                _sourceCacheBytes -= cached.SizeBytes;
                cached.Dispose();
            }
            // The new entry's bytes are added to _sourceCacheBytes once it is in the dictionary,
            // matching the subtraction on the removal path above.
            cached = CreateCpuP010Cache(width, height);
            // If Add throws, the byte total has not been increased yet, so only the new textures
            // need releasing before rethrowing.
            try
            {
                _nv12SourceCache.Add(sourceId, cached);
                _sourceCacheBytes += cached.SizeBytes;
                return cached;
            }
            catch
            {
                cached.Dispose();
                throw;
            }
        }

        private CachedNv12Textures CreateCpuP010Cache(int width, int height)
        {
            // SizeBytes is Y (w × h × 2) plus UV ((w/2) × (h/2) × 4) = 3 × w × h bytes; 1920×1080
            // gives 6,220,800 bytes. Chroma sizes use integer division and round down for odd
            // dimensions.
            var cache = new CachedNv12Textures { Width = width, Height = height, PixelFormat = VideoPixelFormat.P010, SizeBytes = (long)width * height * 3 };
            try
            {
                (cache.YTex, cache.YSrv) = CreateCpuP010Plane(width, height, Format.R16_UNorm);
                (cache.UVTex, cache.UVSrv) = CreateCpuP010Plane(width / 2, height / 2, Format.R16G16_UNorm);
                return cache;
            }
            catch
            {
                // Disposes the partly built cache before rethrowing, so a failed second plane does
                // not leave the first one held by nothing.
                cache.Dispose();
                throw;
            }
        }

        private (ID3D11Texture2D Texture, ID3D11ShaderResourceView View) CreateCpuP010Plane(int width, int height, Format format)
        {
            // Dynamic usage with CPU write access is what lets UploadCpuBiPlanarPlane map the
            // texture with WriteDiscard each frame.
            ID3D11Texture2D texture = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = format,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.Write
            }) ?? throw new InvalidOperationException("Cannot allocate a CPU P010 upload plane.");
            try
            {
                // The view presents the single texture as a one-element Texture2DArray, with the
                // same format as the texture.
                ID3D11ShaderResourceView view = _device.CreateShaderResourceView(texture, new ShaderResourceViewDescription
                {
                    Format = format,
                    ViewDimension = ShaderResourceViewDimension.Texture2DArray,
                    Texture2DArray = new Texture2DArrayShaderResourceView { MipLevels = 1, ArraySize = 1 }
                }) ?? throw new InvalidOperationException("Cannot allocate a CPU P010 upload plane view.");
                return (texture, view);
            }
            catch
            {
                // If the view cannot be created the texture is released here, since the caller
                // never receives it.
                texture.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Maps the texture, copies rows honouring both the source stride and the driver's row
        /// pitch, and always unmaps in finally, even when the copy or the pitch check throws.
        /// </summary>
        private unsafe void UploadCpuBiPlanarPlane(ID3D11Texture2D texture, nint source, int stride, int rowBytes, int rows)
        {
            var mapped = _context.Map(texture, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
            try
            {
                // A row pitch smaller than one visible row, or a null mapping, would make the
                // copies overrun, so both are rejected before any byte is written.
                if (mapped.RowPitch < rowBytes || mapped.DataPointer == 0)
                {
                    throw new InvalidOperationException("The mapped CPU bi-planar texture cannot hold its visible row.");
                }
                // When source stride and destination pitch both equal the row size the planes are
                // contiguous and one block copy replaces the row loop.
                if (stride == rowBytes && mapped.RowPitch == rowBytes)
                {
                    long totalBytes = (long)rowBytes * rows;
                    Buffer.MemoryCopy((void*)source, (void*)mapped.DataPointer, totalBytes, totalBytes);
                    return;
                }
                // Otherwise rows are copied one by one; for example a 3840-byte row with a
                // 4096-byte pitch puts row n at n × 4096, leaving each row's padding untouched.
                for (int row = 0; row < rows; row++)
                {
                    Buffer.MemoryCopy(
                        (void*)(source + (nint)((long)row * stride)),
                        (void*)(mapped.DataPointer + (nint)((long)row * mapped.RowPitch)),
                        (long)mapped.RowPitch,
                        (long)rowBytes);
                }
            }
            finally
            {
                _context.Unmap(texture, 0);
            }
        }
    }
}
