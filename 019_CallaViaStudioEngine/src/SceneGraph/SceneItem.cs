/*
 * Holds one scene element's state: frame and canvas sources, audio provider and routing, geometry,
 * opacity, visibility and filters. Reference members are published with Volatile reads and writes,
 * the 64-bit sync offset through Interlocked, and the multi-float structs (bounds, pivot,
 * transform) under one lock, so a reader on another thread never sees half-written values.
 * Visibility has two layers: a packed domain flag word, unset until SetDomainVisibility is first
 * called, and the public Visible field derived from it; assigning Visible directly leaves the
 * flags as they are. Clone builds a new item with the same Id and copies the settings, replaying
 * the domain flags so the copy's Visible is derived the same way.
 */
using System.Numerics;

using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Filters;

namespace CallaVia.Studio.Engine.SceneGraph;

/// <summary>
/// 场景元素：视频帧 + 透明度 + 变换。
/// 每个元素持有一个帧提供者 <see cref="Video"/> 的引用；
/// 音频同样按元素持有提供者（见 <see cref="Audio"/>）。
/// </summary>
public sealed class SceneItem
{
    /// <summary>
    /// Sentinel meaning SetDomainVisibility has never been called; valid flag combinations are 0 to
    /// 7, so -1 cannot collide with them.
    /// </summary>
    private const int DomainVisibilityUnset = -1;
    private const int SourceVisibleFlag = 1 << 0;
    private const int IncludedInCaptureFlag = 1 << 1;
    private const int RenderSuppressedFlag = 1 << 2;

    /// <summary>
    /// Guards _bounds, _pivot and _transform, which span several floats and cannot be read or
    /// written atomically; EnterScope releases the lock when the using block ends.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Holds either the unset sentinel or the three domain bits, written as one int so a reader
    /// gets all three bits from the same call.
    /// </summary>
    private int _domainVisibilityFlags = DomainVisibilityUnset;

    private IFrameSource? _video;
    private IDirectCanvasRenderer? _canvasRenderer;
    private IDirectCanvasRenderer? _foregroundRenderer;
    private SceneElement? _committedElement;
    private CallaVia.Studio.Audio.IAudioProvider? _audio;
    private string? _loopbackCaptureEndpointId;
    public volatile bool Muted;
    public volatile float Volume = 1f;
    private long _audioSyncOffsetNs;
    private RectF _bounds;
    public volatile float Rotation;
    private AudioSourceRouting _audioRouting = AudioSourceRouting.CreateDefault();
    /// <summary>
    /// Stored as an int, where 1 means true; it defaults to following visibility.
    /// </summary>
    private int _audioFollowsVisibility = 1;
    private Point2D _pivot = ElementTransformGeometry.CenterPivot;
    private ElementClipChain _clips = ElementClipChain.Empty;
    private Matrix3x2 _transform = Matrix3x2.Identity;
    public volatile float Opacity = 1f;
    public volatile bool Visible = true;
    public volatile int Stretch = -1; // -1 = default layout behavior
    public volatile int NativeWidth;
    public volatile int NativeHeight;
    public volatile int ZIndex;

    /// <summary>
    /// A reference swap on this volatile field lets a compose thread see either the old list or the
    /// new one whole; the setter keeps it non-null.
    /// </summary>
    private volatile IReadOnlyList<IFilterInstance> _filters = Array.Empty<IFilterInstance>();

    public SceneItem(int id)
    {
        Id = id;
    }

    internal SceneItem Clone()
    {
        SceneItem clone = new(Id)
        {
            ElementId = ElementId,
            Name = Name,
            IsSlideBackdrop = IsSlideBackdrop,
            LayerIndex = LayerIndex,
            Video = Video,
            CanvasRenderer = Volatile.Read(ref _canvasRenderer),
            ForegroundRenderer = Volatile.Read(ref _foregroundRenderer),
            CommittedElement = Volatile.Read(ref _committedElement),
            Audio = Audio,
            AudioSourceId = AudioSourceId,
            LoopbackCaptureEndpointId = LoopbackCaptureEndpointId,
            AudioRouting = AudioRouting,
            AudioFollowsVisibility = AudioFollowsVisibility,
            AudioSyncOffsetNs = AudioSyncOffsetNs,
            Bounds = Bounds,
            Transform = Transform,
            Rotation = Rotation,
            Pivot = Pivot,
            Clips = Clips,
            BlendMode = BlendMode,
            Filters = Filters,
            Stretch = Stretch,
            NativeWidth = NativeWidth,
            NativeHeight = NativeHeight,
            Volume = Volume,
            Muted = Muted,
            Opacity = Opacity
        };
        // When the flags were never set, only the plain Visible value is copied. Otherwise the
        // three bits are replayed so the clone gets both the flags and the derived Visible.
        // Copying Visible alone would leave the clone unset, and its snapshot would then report
        // included in capture and not suppressed.
        int domainFlags = Volatile.Read(ref _domainVisibilityFlags);
        if (domainFlags == DomainVisibilityUnset)
        {
            clone.Visible = Visible;
        }
        else
        {
            clone.SetDomainVisibility((domainFlags & SourceVisibleFlag) != 0, (domainFlags & IncludedInCaptureFlag) != 0, (domainFlags & RenderSuppressedFlag) != 0);
        }

        clone.ZIndex = ZIndex;
        return clone;
    }

    /// <summary>
    /// Domain-committed scene semantics this source currently exposes.
    /// </summary>
    public SceneElement? CommittedElement
    {
        get => Volatile.Read(ref _committedElement);
        set => Volatile.Write(ref _committedElement, value);
    }

    public int Id { get; }

    /// <summary>Stable Domain element identity for live document/scene reconciliation. Null means unbound.</summary>
    public string? ElementId { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>Materialized slide background ordering marker.</summary>
    public bool IsSlideBackdrop { get; init; }

    /// <summary>
    /// Domain rendering presentation index.
    /// This remains separate from <see cref="ZIndex"/>, which is the explicit element order inside the same tier.
    /// </summary>
    public int LayerIndex { get; internal set; }

    /// <summary>Frame provider. getter/setter volatile，跨线程读安全（compose 线程拉帧）。</summary>
    public IFrameSource? Video
    {
        get => Volatile.Read(ref _video);
        set => Volatile.Write(ref _video, value);
    }

    /// <summary>直接 canvas 渲染器。</summary>
    public IDirectCanvasRenderer? CanvasRenderer
    {
        get => Volatile.Read(ref _canvasRenderer);
        set => Volatile.Write(ref _canvasRenderer, value);
    }

    /// <summary>前景 canvas 渲染器。</summary>
    public IDirectCanvasRenderer? ForegroundRenderer
    {
        get => Volatile.Read(ref _foregroundRenderer);
        set => Volatile.Write(ref _foregroundRenderer, value);
    }

    /// <summary>Audio 帧提供者（每元素；与 Video 同模式）。null = 无音频。</summary>
    public CallaVia.Studio.Audio.IAudioProvider? Audio
    {
        get => Volatile.Read(ref _audio);
        set => Volatile.Write(ref _audio, value);
    }

    /// <summary>音频源身份。</summary>
    public string? AudioSourceId { get; set; }

    /// <summary>桌面 loopback 的 render endpoint ID。</summary>
    public string? LoopbackCaptureEndpointId { get => Volatile.Read(ref _loopbackCaptureEndpointId); set => Volatile.Write(ref _loopbackCaptureEndpointId, value); }

    /// <summary>
    /// Canonical per-audio-element routing; the compatibility properties below
    /// project and update it.
    /// </summary>
    public AudioSourceRouting AudioRouting
    {
        get => Volatile.Read(ref _audioRouting);
        set
        {
            // Null is rejected so the Monitoring and AudioTrackMask projections can dereference
            // the routing without checks.
            ArgumentNullException.ThrowIfNull(value);
            Volatile.Write(ref _audioRouting, value);
        }
    }

    public AudioMonitoringType Monitoring
    {
        // The getter casts the routing's monitoring mode. The setter builds a new routing through
        // WithLegacyMonitoring and publishes it, replacing the whole object rather than changing
        // it in place.
        get => (AudioMonitoringType)AudioRouting.MonitoringMode;
        set => AudioRouting = AudioRouting.WithLegacyMonitoring((AudioMonitoring)value);
    }

    public byte AudioTrackMask
    {
        // Computed from the current routing on every read; setting it likewise publishes a new
        // routing object.
        get => AudioRouting.GetLegacyTrackMask();
        set => AudioRouting = AudioRouting.WithLegacyTrackMask(value);
    }

    public bool AudioFollowsVisibility
    {
        get => Volatile.Read(ref _audioFollowsVisibility) != 0;
        set => Volatile.Write(ref _audioFollowsVisibility, value ? 1 : 0);
    }

    public long AudioSyncOffsetNs
    {
        // Interlocked keeps 64-bit reads and writes whole even in a 32-bit process.
        get => Interlocked.Read(ref _audioSyncOffsetNs);
        set => Interlocked.Exchange(ref _audioSyncOffsetNs, value);
    }

    public RectF Bounds
    {
        get { using (_lock.EnterScope()) { return _bounds; } }
        set { using (_lock.EnterScope()) { _bounds = value; } }
    }

    /// <summary>Per-element ordered sub-range list. Empty = unclipped.</summary>
    public ElementClipChain Clips
    {
        get => Volatile.Read(ref _clips);
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            Volatile.Write(ref _clips, value);
        }
    }

    public Point2D Pivot
    {
        get { using (_lock.EnterScope()) { return _pivot; } }
        set
        {
            // Validation runs before the lock is taken, and the value ValidatePivot returns is the
            // one stored, not necessarily the argument.
            Point2D committed = ElementTransformGeometry.ValidatePivot(value);
            using (_lock.EnterScope()) { _pivot = committed; }
        }
    }

    /// <summary>
    /// Reports false until SetDomainVisibility has been called with suppression on.
    /// </summary>
    public bool IsRenderSuppressed => GetDomainVisibilitySnapshot().RenderSuppressed;

    public void SetDomainVisibility(bool isVisible, bool isIncludedInCapture)
    {
        SetDomainVisibility(isVisible, isIncludedInCapture, false);
    }

    public void SetDomainVisibility(bool isVisible, bool isIncludedInCapture, bool isRenderSuppressed)
    {
        // For example, visible true, capture false and suppressed false give flags 0b001 (1), and
        // Visible becomes false.
        int storedFlags = (isVisible ? SourceVisibleFlag : 0) |
            (isIncludedInCapture ? IncludedInCaptureFlag : 0) |
            (isRenderSuppressed ? RenderSuppressedFlag : 0);
        // The flags are written before Visible in two separate writes, so a concurrent reader may
        // briefly see the new flags with the old Visible.
        Volatile.Write(ref _domainVisibilityFlags, storedFlags);
        // Visible is true only when the source is visible, included in capture and not suppressed.
        Visible = isVisible && isIncludedInCapture && !isRenderSuppressed;
    }

    internal (bool IsVisible, bool IsIncludedInCapture) GetDomainVisibility()
    {
        (bool isVisible, bool includedInCapture, _) = GetDomainVisibilitySnapshot();
        return (isVisible, includedInCapture);
    }

    internal (bool IsVisible, bool IsIncludedInCapture, bool RenderSuppressed) GetDomainVisibilitySnapshot()
    {
        int flags = Volatile.Read(ref _domainVisibilityFlags);
        // In the unset state the plain Visible field is used, and the item is treated as included
        // in capture and not suppressed.
        if (flags == DomainVisibilityUnset)
        {
            return (Visible, true, false);
        }

        return ((flags & SourceVisibleFlag) != 0, (flags & IncludedInCaptureFlag) != 0, (flags & RenderSuppressedFlag) != 0);
    }

    /// <summary>
    /// True only when the domain flags mark the item as excluded from capture; it is false while
    /// unset, because the fallback reports the item as included.
    /// </summary>
    public bool CanHaveOperatorPreviewVisibilityDifference => !GetDomainVisibility().IsIncludedInCapture;

    /// <summary>变换矩阵。</summary>
    public Matrix3x2 Transform
    {
        get { using (_lock.EnterScope()) { return _transform; } }
        set { using (_lock.EnterScope()) { _transform = value; } }
    }


    public BlendMode BlendMode { get; set; }

    /// <summary>
    /// 当前 compose 循环内的活跃滤镜列表。
    /// </summary>
    public IReadOnlyList<IFilterInstance> Filters
    {
        get => _filters;
        // A null assignment becomes an empty array, so readers can iterate without a null check.
        set => _filters = value ?? Array.Empty<IFilterInstance>();
    }
}
