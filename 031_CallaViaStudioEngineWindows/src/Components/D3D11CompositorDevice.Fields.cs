/*
 * Holds the state of the Direct3D 11 compositor: the device and immediate context from a
 * shared-device lease, compiled shaders and fixed pipeline state, frame counters, scratch
 * textures, preview and diagnostics counters, and the state of an element clip in progress. Frame
 * methods advance the counters at each frame start and compare them to decide whether an NV12
 * conversion or a cached upload is current. Cleanup disposes the native objects held here and
 * nulls their fields.
 */
using Vortice.Direct3D11;

namespace CallaVia.Studio.Engine.Windows.Components;

public sealed partial class D3D11CompositorDevice : IDisposable
{
    private const int MaxImageRasterExtent = 4096;
    /// <summary>
    /// 64 × 1024 × 1024 bytes is 64 MiB; each of the two 256L budgets below is 256 MiB.
    /// </summary>
    private const long ClipMaskByteBudget = 64L * 1024 * 1024;
    private const long ClipSurfaceByteBudget = 256L * 1024 * 1024;
    private const long VideoFilterIntermediatePoolBudgetBytes = 256L * 1024 * 1024;
    // DXGI keyed-mutex AcquireSync timed out (WAIT_TIMEOUT).
    private const int WaitTimeoutResult = 0x102;

    // Device and immediate context.
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private ID3D11Multithread? _contextMultithread;
    /// <summary>
    /// The lease owns the device and context; Cleanup nulls both fields and disposes only the
    /// lease.
    /// </summary>
    private SharedGpuDevice.DeviceLease? _sharedDeviceLease;
    private readonly SharedGpuDeviceCreationMode _deviceCreationMode;
    private readonly D3D11CompositorDeviceTestHooks? _testHooks;
    /// <summary>
    /// Volatile, so a disposal seen on one thread is visible to checks such as
    /// RestoreRetainedProgramFrame and DispatchRgbaToNv12 on another.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Set by Cleanup, and true only when none of its releases failed.
    /// </summary>
    private bool _cleanupCompleted;
    private int _resourceCreatorsInFlight;
    private long _adapterLuid;
    private bool _adapterLuidComputed;
    /// <summary>
    /// Non-null while a geometry change is pending; PrepareCanvasGeometry refuses to start a second
    /// one.
    /// </summary>
    private CanvasGeometryChange? _canvasGeometryChange;

    // Pipeline state.
    private ID3D11VertexShader? _quadVS;
    private ID3D11PixelShader? _bgraCopyPS, _nv12ToRgbaPS, _uyvyToRgbaPS, _colorCorrectRgbaPS, _projectionGridPS, _transitionPS;
    private ID3D11PixelShader? _mediaNv12ArrayPS, _mediaNv12TexturePS, _mediaP010Hdr10ArrayPS;
    private ID3D11PixelShader? _bgraHdrPS, _uyvyHdrPS, _nv12ArrayHdrPS, _nv12TextureHdrPS, _p010LinearPS, _hdrToSdrPS, _colorCorrectHdrPS;
    private ID3D11PixelShader? _outputScaleBilinearPS, _outputScaleBilinearLowResolutionPS, _outputScaleBicubicPS, _outputScaleLanczosPS, _outputScaleAreaPS;
    private ID3D11PixelShader? _imageRasterPS, _clipMaskShader;
    private ID3D11ComputeShader? _rgbaToNv12CS, _cameraPlaneNormalizeCS;
    private ID3D11Buffer? _sourceCB, _uyvyCB, _filterCB, _outputScaleCB, _transitionCB, _cameraPlaneCB, _mediaToneMapCB, _hdrSceneCB, _imageRasterCB, _clipMaskConstants;
    private ID3D11BlendState? _alphaBlend, _premulAlphaBlend, _inverseMaskBlend;
    private ID3D11SamplerState? _sampler;
    private ID3D11RasterizerState? _rasterizer;
    private ID3D11DepthStencilState? _quadDepthStencil;
    private CameraFilterConstants _lastWrittenFilterCB;
    /// <summary>
    /// Cleared by Cleanup together with the constant buffers it describes.
    /// </summary>
    private bool _hasWrittenFilterCB;
    /// <summary>
    /// Set once an NV12 conversion dispatch has been queued.
    /// </summary>
    private bool _gpuSubmissionPending;

    // Frame counters.
    private long _frameStamp;
    /// <summary>
    /// Starts at 0, so DispatchRgbaToNv12 reports NotReady until the first BeginFrame.
    /// </summary>
    private long _outputFrameGeneration;
    /// <summary>
    /// The output generation last converted to NV12; a canonical shared submission needs it to
    /// equal _outputFrameGeneration.
    /// </summary>
    private long _nv12ConversionGeneration;
    private long _frameReleaseFailures;

    // Source cache accounting.
    private long _sourceCacheBytes, _sourceCacheBytesAfterEviction, _maxSourceCacheBytes, _sourceCacheEvictions;
    private long _nv12CpuUploadCount;
    private long _bgraIntermediateCopyCount, _bgraIntermediateCopyFailureCount, _bgraDirectDrawCount, _bgraDirectSrvCreateCount,
        _bgraDirectSrvFailureCount, _bgraFilterCopyCount, _bgraFallbackCopyCount, _bgraCpuUploadCount;
    private long _snapshotReadbackCount, _snapshotReadbackBytes;

    // CPU upload and NV12 copy scratch textures.
    private ID3D11Texture2D? _bgraUploadTex;
    private ID3D11ShaderResourceView? _bgraUploadSrv;
    private int _bgraUploadW, _bgraUploadH;
    private ID3D11Texture2D? _nv12CopyTex;
    private ID3D11ShaderResourceView? _nv12CopyYSrv, _nv12CopyUVSrv;
    private int _nv12CopyW, _nv12CopyH;
    /// <summary>
    /// Disposed and nulled by Cleanup, each inside its own failure-collecting attempt.
    /// </summary>
    private D3D11RenderTargetPool? _videoFilterIntermediatePool, _hdrVideoIntermediatePool;

    // Output transforms.
    private int _nextOutputTransformId;
    private long _outputTransformConversionCount, _outputTransformResourceCreateCount;

    // Preview consumers.
    private Action<PreviewFrameSource>? _previewPresentRequested;
    private int _activePreviewConsumerCount;
    private CallaVia.Studio.Engine.Windows.Diagnostics.PreviewPixelProbeRegistry? _previewPixelProbes;
    private long _previewFrameCount, _previewFullCanvasFrameCount, _previewDestinationBytes;
    private int _lastPreviewSourceWidth, _lastPreviewSourceHeight, _lastPreviewDestinationWidth, _lastPreviewDestinationHeight;

    // Image and SVG rasterization.
    private ImageUploadTextures? _imageUploads;
    private D3D11SkiaCanvas? _svgCanvas;
    private bool _svgRasterUnavailable;
    private long _svgSurfacePeakBytes, _retiredSvgRasterizations, _retiredSvgSurfaceRebuilds, _retiredSvgSurfaceIdleTrims, _retiredSvgSurfaceDestroyFailures;

    // Element clips.
    private bool _clipCaptureActive;
    private SkiaSharp.SKRectI _clipPixelBounds;
    private ID3D11RenderTargetView? _clipPreviousTarget;
    private ClipSurface? _clipTarget;
    private ClipSurfaceSlots? _clipTargets;
    /// <summary>
    /// _clipRetiredSurfaceCreations adds up the allocations of slot sets discarded under memory
    /// pressure; _clipMaskStamp advances once per BeginFrame.
    /// </summary>
    private long _clipRetiredSurfaceCreations, _clipMaskBytes, _clipMaskCreationCount, _clipMaskStamp;
}
