/*
 * Holds a media element's editable settings (its source as a path or direct URL, playback flags,
 * volume, stretch mode and rotation) and raises change notifications. Source edits go through
 * SetSourceState, which updates both source fields together, clears the cached source name and
 * reports each derived property whose value moved. Notify and NotifyProperties stay silent while a
 * BeginBatch scope is open, and closing the outermost scope sends one combined notification.
 * ExportProperties and ImportProperties move persisted values to and from a dictionary.
 * MediaStretch computes where content lands inside an element box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>媒体属性</summary>
public sealed class MediaProperties : IElementProperties, INotifyPropertyChanged
{
    private string _sourcePath = string.Empty;
    private string _directUrl = string.Empty;
    private string _sourceName = string.Empty;
    private bool _autoplay = true;
    private bool _loop = true;
    private bool _hideOverlay = true;
    private bool _isPlaying = false;
    private bool _showName = false;
    private bool _showSoundIcon = false;
    private double _volume = 1.0;
    private string _resourceBasePath = string.Empty;
    private int _stretch = MediaStretch.Uniform;
    private double _rotation;
    /// <summary>
    /// The only persisted key whose value is a resource path, handed out through
    /// ResourcePropertyKeys.
    /// </summary>
    private static readonly string[] _resourceKeys = ["sourcePath"];
    /// <summary>
    /// Open batch depth: BeginBatch raises it and BatchScope.Dispose lowers it. While it is above
    /// zero, every notification path returns early.
    /// </summary>
    private int _suppressCount;

    public event Action? Changed;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Refuses to copy while a batch is open, because fields may be half-imported at that point.
    /// The copy has its event handlers removed, so edits to it reach no subscriber of this
    /// instance. Its batch depth is reset, and its playing flag is forced off so two snapshots of
    /// the same settings compare alike.
    /// </summary>
    public MediaProperties CreateRenderSnapshot()
    {
        if (Volatile.Read(in _suppressCount) != 0)
            throw new InvalidDataException("Media render input has an uncommitted batch.");
        var copy = (MediaProperties)MemberwiseClone();  // primitives-only: structural copy is correct
        copy.Changed = null;
        copy.PropertyChanged = null;
        copy._suppressCount = 0;
        copy._isPlaying = false;       // runtime playback state — never part of render identity
        return copy;
    }

    public string SourcePath
    {
        get
        {
            return _sourcePath;
        }
        set
        {
            // Assigning a path always clears any direct URL, so only one source kind is held
            // afterwards.
            string normalized = NormalizePath(value);
            bool stateChanged = SetSourceState(normalized, string.Empty);
            RefreshNormalizedInput(value, normalized, nameof(SourcePath), stateChanged);
        }
    }

    public string DirectUrl
    {
        get
        {
            return _directUrl;
        }
        set
        {
            string normalized = NormalizePath(value);
            // Unlike the SourcePath setter, this keeps the current path and only replaces the URL.
            bool stateChanged = SetSourceState(_sourcePath, normalized);
            RefreshNormalizedInput(value, normalized, nameof(DirectUrl), stateChanged);
        }
    }

    /// <summary>
    /// The source's own name. Persisted, and cleared whenever the source input changes.
    /// </summary>
    public string SourceName
    {
        get
        {
            return _sourceName;
        }
        set
        {
            // Null becomes empty. Comparing after trimming means "  clip " and "clip" count as the
            // same value and raise nothing.
            string normalized = value?.Trim() ?? string.Empty;
            if (string.Equals(_sourceName, normalized, StringComparison.Ordinal))
                return;

            _sourceName = normalized;
            Notify();
        }
    }

    public bool IsPlaying
    {
        get { return _isPlaying; }
        set
        {
            if (_isPlaying == value) return;
            _isPlaying = value;
            Notify();
        }
    }

    public bool HideOverlay
    {
        get { return _hideOverlay; }
        set
        {
            if (_hideOverlay == value) return;
            _hideOverlay = value;
            Notify();
        }
    }

    public bool ShowName
    {
        get { return _showName; }
        set
        {
            if (_showName == value) return;
            _showName = value;
            Notify();
        }
    }

    public bool ShowSoundIcon
    {
        get { return _showSoundIcon; }
        set
        {
            if (_showSoundIcon == value) return;
            _showSoundIcon = value;
            Notify();
        }
    }

    public bool Autoplay
    {
        get
        {
            return _autoplay;
        }
        set
        {
            if (_autoplay != value) { _autoplay = value; Notify(); }
        }
    }

    public bool Loop
    {
        get { return _loop; }
        set
        {
            if (_loop != value) { _loop = value; Notify(); }
        }
    }

    public double Volume
    {
        get { return _volume; }
        set
        {
            // NaN and infinities are ignored, so the previous volume stays in place.
            if (!double.IsFinite(value))
                return;
            var clamped = Math.Clamp(value, 0, 1);
            // Changes of 0.001 or less are dropped. For example, with the volume at 1.0, setting
            // 0.9995 stores and notifies nothing.
            if (Math.Abs(_volume - clamped) > 0.001) { _volume = clamped; Notify(); }
        }
    }

    /// <summary>项目资源根目录（用于将相对路径解析为绝对路径）</summary>
    public string ResourceBasePath
    {
        get { return _resourceBasePath; }
        set
        {
            var normalized = value ?? string.Empty;
            // Re-assigning the same root returns before any notification.
            if (string.Equals(_resourceBasePath, normalized, StringComparison.Ordinal)) return;   // same-root reassert
            // The derived values are captured before the root changes, so only those that actually
            // differ get reported. A relative path like "media/a.mp4" changes AbsoluteSourcePath,
            // but SourceUrl stays put while a direct URL is set.
            var previousAbsolute = AbsoluteSourcePath;
            var previousUrl = SourceUrl;
            _resourceBasePath = normalized;
            var changed = new List<string> { nameof(ResourceBasePath) };
            if (!string.Equals(previousAbsolute, AbsoluteSourcePath, StringComparison.Ordinal))
                changed.Add(nameof(AbsoluteSourcePath));
            if (!string.Equals(previousUrl, SourceUrl, StringComparison.Ordinal))
                changed.Add(nameof(SourceUrl));
            NotifyProperties(changed);
        }
    }

    public int Stretch
    {
        get { return _stretch; }
        set
        {
            // Out-of-range modes are pinned to the nearest end: 5 becomes UniformToFill and -1
            // becomes None.
            var clamped = Math.Clamp(value, MediaStretch.None, MediaStretch.UniformToFill);
            if (_stretch == clamped) return;
            _stretch = clamped;
            Notify();
        }
    }

    /// <summary>Display rotation in degrees, normalized to [0, 360).</summary>
    public double Rotation
    {
        get { return _rotation; }
        set
        {
            // The double modulo maps negative angles into range: -90 gives -90 % 360 = -90, then
            // 270 % 360 = 270. 450 becomes 90, and non-finite input becomes 0.
            double normalized = double.IsFinite(value) ? ((value % 360.0) + 360.0) % 360.0 : 0.0;
            if (Math.Abs(_rotation - normalized) > 0.01)
            {
                _rotation = normalized;
                Notify();
            }
        }
    }

    public string SourceUrl
    {
        get
        {
            // A direct URL takes precedence; otherwise this is the path resolved against the
            // resource root.
            if (string.IsNullOrEmpty(_directUrl))
                return AbsoluteSourcePath;
            return _directUrl;
        }
        set
        {
            string normalized = NormalizePath(value);
            // Input is classified by its scheme prefix. A URL clears the stored path, and anything
            // else is stored as a path and clears the URL.
            bool stateChanged = IsDirectUrl(normalized)
                ? SetSourceState(string.Empty, normalized)
                : SetSourceState(normalized, string.Empty);
            RefreshNormalizedInput(value, normalized, nameof(SourceUrl), stateChanged);
        }
    }

    /// <summary>Unresolved source input: the direct URL when set, otherwise the stored source path.</summary>
    public string SourceInput
    {
        get
        {
            // Same choice as SourceUrl, but a relative path is returned unresolved.
            if (string.IsNullOrEmpty(_directUrl)) return _sourcePath;
            return _directUrl;
        }
        set
        {
            string normalized = NormalizePath(value);
            bool stateChanged = IsDirectUrl(normalized)
                ? SetSourceState(string.Empty, normalized)
                : SetSourceState(normalized, string.Empty);
            RefreshNormalizedInput(value, normalized, nameof(SourceInput), stateChanged);
        }
    }

    /// <summary>Trims whitespace and surrounding quotes from the input.</summary>
    private static string NormalizePath(string? value)
    {
        // Outer quotes are removed after the whitespace, so a pasted "\"C:\\clip.mp4\"" becomes
        // C:\clip.mp4. Only quotes at the very ends are removed.
        return value?.Trim().Trim('"', '\'') ?? string.Empty;
    }

    /// <summary>The source name, else the last segment of the source input; empty when unknown or when the source is a project copy.</summary>
    public string DisplayName
    {
        get
        {
            if (_sourceName.Length > 0)
                return _sourceName;

            string source = SourceInput;
            // Direct URLs skip the project-copy check. For a path, an empty name is returned when
            // the path lies inside the project.
            if (source.Length == 0 || !IsDirectUrl(source) && IsProjectCopy(source))
                return string.Empty;
            string trimmed = source.TrimEnd('/', '\\');
            int separator = trimmed.LastIndexOfAny(['/', '\\']);
            return separator < 0 ? trimmed : trimmed[(separator + 1)..];
        }
    }

    private bool IsProjectCopy(string path)
    {
        // A relative path can only be resolved against the project root, so it is treated as a
        // project copy.
        if (!Path.IsPathRooted(path)) return true;          // relative → always a project copy
        if (_resourceBasePath.Length == 0) return false;    // unknown root → keep showing
        // For example, with root C:\proj, the path C:\proj\media\a.mp4 gives "media\a.mp4", which
        // counts as inside the project. C:\other\a.mp4 gives a path starting with "..", which
        // counts as outside.
        string relative = Path.GetRelativePath(_resourceBasePath, path);
        return !Path.IsPathRooted(relative) && !relative.StartsWith("..", StringComparison.Ordinal);
    }

    public string AbsoluteSourcePath
    {
        get
        {
            // Only a non-empty relative path combined with a known root gets resolved; rooted
            // paths and empty values pass through unchanged.
            if (!string.IsNullOrEmpty(_sourcePath) && !string.IsNullOrEmpty(_resourceBasePath) && !Path.IsPathRooted(_sourcePath))
                return Path.Combine(_resourceBasePath, _sourcePath);
            return _sourcePath;
        }
    }

    public static bool IsDirectUrl(string? value)
    {
        return value is not null &&
            (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
             value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
             value.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ||
             value.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase) ||
             value.StartsWith("file://", StringComparison.OrdinalIgnoreCase));
    }

    private bool SetSourceState(string sourcePath, string directUrl)
    {
        // Returns false without any notification when neither field changes, and callers use that
        // result to decide on their own follow-up.
        if (string.Equals(_sourcePath, sourcePath, StringComparison.Ordinal) &&
            string.Equals(_directUrl, directUrl, StringComparison.Ordinal))
            return false;

        // These derived values are read before the fields are assigned. Comparing them afterwards
        // lets only the values that actually changed be announced.
        string previousAbsolute = AbsoluteSourcePath;
        string previousUrl = SourceUrl;
        string previousInput = SourceInput;
        bool sourcePathChanged = !string.Equals(_sourcePath, sourcePath, StringComparison.Ordinal);
        bool directUrlChanged = !string.Equals(_directUrl, directUrl, StringComparison.Ordinal);
        _sourcePath = sourcePath;
        _directUrl = directUrl;
        var changed = new List<string>(6);
        if (sourcePathChanged) changed.Add(nameof(SourcePath));
        if (directUrlChanged) changed.Add(nameof(DirectUrl));
        // Any change of source drops a stored source name, so DisplayName falls back to the new
        // input's last segment.
        if (_sourceName.Length > 0)
        {
            _sourceName = string.Empty;
            changed.Add(nameof(SourceName));
        }
        if (!string.Equals(previousAbsolute, AbsoluteSourcePath, StringComparison.Ordinal))
            changed.Add(nameof(AbsoluteSourcePath));
        if (!string.Equals(previousUrl, SourceUrl, StringComparison.Ordinal))
            changed.Add(nameof(SourceUrl));
        if (!string.Equals(previousInput, SourceInput, StringComparison.Ordinal))
            changed.Add(nameof(SourceInput));
        NotifyProperties(changed);
        return true;
    }

    private void RefreshNormalizedInput(
        string? rawValue,
        string normalizedValue,
        string propertyName,
        bool stateChanged)
    {
        // Runs only when the stored state stayed the same but the caller's raw text differed from
        // its normalized form. An example is setting "\"a.mp4\"" while "a.mp4" is already stored.
        // Listeners are then told the property changed so they can re-read the cleaned value.
        // Changed is not raised here.
        if (stateChanged || string.Equals(rawValue, normalizedValue, StringComparison.Ordinal))
            return;
        if (Volatile.Read(in _suppressCount) > 0)
            return;  // silent during batch
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void NotifyProperties(IReadOnlyList<string> propertyNames)
    {
        if (Volatile.Read(in _suppressCount) > 0)
            return;

        // Changed fires once for the whole group, then PropertyChanged fires once per name in list
        // order.
        ContentNotificationDispatch.Publish(Changed);
        foreach (string propertyName in propertyNames)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public IReadOnlyList<string> ResourcePropertyKeys => _resourceKeys;

    public Dictionary<string, object?> ExportProperties()
    {
        // IsPlaying and ResourceBasePath are not written, so neither survives a round trip. The
        // stretch mode is stored as a double, and ImportProperties reads it back as one.
        var properties = new Dictionary<string, object?>
        {
            ["sourcePath"] = _sourcePath,
            ["directUrl"] = _directUrl,
            ["autoplay"] = _autoplay,
            ["loop"] = _loop,
            ["volume"] = _volume,
            ["stretch"] = (double)_stretch,
            ["rotation"] = _rotation,
            ["hideOverlay"] = _hideOverlay,
            ["showName"] = _showName,
            ["showSoundIcon"] = _showSoundIcon,
        };
        // The name is written only when one is set. A missing key on import therefore means "no
        // name".
        if (_sourceName.Length > 0)
            properties["sourceName"] = _sourceName;
        return properties;
    }

    public void ImportProperties(Dictionary<string, object?> dict)
    {
        // Fields are written directly inside a batch, so there are no per-field notifications and
        // no source-name clearing from the setters. Closing the scope sends one notification.
        using (BeginBatch())
        {
            if (ReadBoolean(dict, "hideOverlay") is { } showControls) _hideOverlay = showControls;
            if (ReadBoolean(dict, "showName") is { } showName) _showName = showName;
            if (ReadBoolean(dict, "showSoundIcon") is { } showSoundIcon) _showSoundIcon = showSoundIcon;
            // A key whose value is not a string is treated as absent.
            bool hasSourcePath = dict.TryGetValue("sourcePath", out object? sourcePath) && sourcePath is string;
            bool hasDirectUrl = dict.TryGetValue("directUrl", out object? directUrl) && directUrl is string;
            // an imported source input clears the cached source name, unless the archive carries the name itself
            if (hasSourcePath)
                _sourcePath = NormalizePath((string)sourcePath!);
            if (hasDirectUrl)
                _directUrl = NormalizePath((string)directUrl!);
            // A name in the archive wins. Without one, importing any source input clears the name,
            // and importing neither source key leaves it untouched.
            if (dict.TryGetValue("sourceName", out object? sourceName) && sourceName is string sourceNameText)
                _sourceName = sourceNameText.Trim();
            else if (hasSourcePath || hasDirectUrl)
                _sourceName = string.Empty;
            // Autoplay and loop accept only a real bool, unlike the three flags read through
            // ReadBoolean, which also accept a JSON true or false.
            if (dict.TryGetValue("autoplay", out object? autoplay) && autoplay is bool autoplayBool)
                _autoplay = autoplayBool;
            if (dict.TryGetValue("loop", out object? loop) && loop is bool loopBool)
                _loop = loopBool;
            if (dict.TryGetValue("volume", out object? volume) && volume is double volumeNum)
                _volume = double.IsFinite(volumeNum) ? Math.Clamp(volumeNum, 0, 1) : 1.0;
            if (dict.TryGetValue("stretch", out object? stretch) && stretch is double stretchNum)
                _stretch = double.IsFinite(stretchNum) ? Math.Clamp((int)stretchNum, MediaStretch.None, MediaStretch.UniformToFill) : MediaStretch.Uniform;
            if (dict.TryGetValue("rotation", out object? rotation) && rotation is double rotationNum)
                _rotation = double.IsFinite(rotationNum) ? ((rotationNum % 360.0) + 360.0) % 360.0 : 0.0;
        }
    }

    /// <summary>Returns null when the key is absent; malformed values are treated as absent so defaults apply.</summary>
    private static bool? ReadBoolean(Dictionary<string, object?> properties, string key)
    {
        if (!properties.TryGetValue(key, out object? value)) return null;
        if (value is bool boolean) return boolean;
        // Covers values left as JsonElement after deserialization. Any other JSON kind, such as
        // the string "true", yields null.
        if (value is JsonElement { ValueKind: JsonValueKind.True or JsonValueKind.False } element)
            return element.GetBoolean();
        return null;
    }

    public BatchScope BeginBatch()
    {
        // Batches nest: each call must be matched by exactly one Dispose of the returned scope.
        Interlocked.Increment(ref _suppressCount);
        return new BatchScope(this);
    }

    public readonly struct BatchScope : System.IDisposable
    {
        private readonly MediaProperties _p;

        public BatchScope(MediaProperties p) { _p = p; }

        public void Dispose()
        {
            int remaining = Interlocked.Decrement(ref _p._suppressCount);
            // An extra Dispose would push the depth below zero. It is reset to zero and returns
            // without notifying.
            if (remaining < 0) { Interlocked.Exchange(ref _p._suppressCount, 0); return; }
            // Only closing the outermost scope notifies. It sends one Changed and one
            // PropertyChanged carrying PropertyChangedCache.Empty instead of a list of individual
            // properties.
            if (remaining == 0)
            {
                ContentNotificationDispatch.Publish(_p.Changed);
                _p.PropertyChanged?.Invoke(_p, PropertyChangedCache.Empty);
            }
        }
    }

    /// <summary>
    /// The property name comes from the calling setter through CallerMemberName.
    /// </summary>
    private void Notify([CallerMemberName] string? propertyName = null)
    {
        if (Volatile.Read(in _suppressCount) > 0)
            return;
        ContentNotificationDispatch.Publish(Changed);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public static class MediaStretch
{
    // 拉伸模式常量：负值在 ComputeContentRect 中按 Uniform 处理；导出值为 0..3
    public const int None = 0;
    /// <summary>
    /// The Stretch setter keeps modes within None..UniformToFill.
    /// </summary>
    public const int Fill = 1;
    public const int Uniform = 2;
    public const int UniformToFill = 3;

    /// <summary>
    /// 按旋转角度计算内容矩形：旋转为 90° 的奇数倍时交换源宽高计算，
    /// 再以内容矩形中心为轴交换其宽高；否则返回普通内容矩形。
    /// </summary>
    public static (double X, double Y, double W, double H) ComputeCameraContentRect(
        double bx, double by, double bw, double bh, int srcW, int srcH, int mode, float rotation)
    {
        // Rotation is rounded to the nearest quarter turn and wrapped into 0..3. 90 gives 1 and
        // -90 gives -1, which wraps to 3. An odd result means the source is on its side.
        bool swapped = (((int)MathF.Round(rotation / 90f) % 4 + 4) % 4) % 2 == 1;
        // The box is fitted with the source's width and height swapped. For a 200x100 box at
        // origin and a 100x50 source at 90 degrees, Uniform fits 50x100 at (75, 0).
        var inner = ComputeContentRect(bx, by, bw, bh,
            swapped ? srcH : srcW, swapped ? srcW : srcH, mode);
        if (!swapped)
            return inner;
        double cx = inner.X + inner.W * 0.5;
        double cy = inner.Y + inner.H * 0.5;
        // Width and height are swapped back around the same centre. In the example the centre is
        // (100, 50), so the result is (50, 25, 100, 50).
        return (cx - inner.H * 0.5, cy - inner.W * 0.5, inner.H, inner.W);
    }

    /// <summary>
    /// 返回图像内容矩形（contain/cover）。mode ∈ 0..3，负值按 Uniform 处理。
    /// </summary>
    public static (double X, double Y, double W, double H) ComputeContentRect(
        double bx, double by, double bw, double bh, double srcW, double srcH, int mode)
    {
        // If any size is zero or negative, the box itself is returned.
        if (srcW <= 0 || srcH <= 0 || bw <= 0 || bh <= 0)
            return (bx, by, bw, bh);

        // Negative modes, and modes above UniformToFill, end in the default branch.
        switch (mode < 0 ? MediaStretch.Uniform : mode)
        {
            case MediaStretch.None: // 原尺寸居中
                // The source keeps its pixel size and is centred. It can go past the box edges
                // when it is larger.
                return (bx + (bw - srcW) / 2.0, by + (bh - srcH) / 2.0, srcW, srcH);
            case MediaStretch.Fill: // 拉伸填满元素矩形
                return (bx, by, bw, bh);
            case MediaStretch.UniformToFill: // cover：max(bw/srcW,bh/srcH) 填满后居中
                {
                    // Worked example: a 200x100 box and a 100x100 source give scale max(2, 1) = 2.
                    // The result is 200x200 at y = -50, overflowing vertically.
                    double scc = Math.Max(bw / srcW, bh / srcH);
                    double ocw = srcW * scc, och = srcH * scc;
                    return (bx + (bw - ocw) / 2.0, by + (bh - och) / 2.0, ocw, och);
                }
            default: // Uniform（含负值）：contain，min(bw/srcW,bh/srcH) 居中
                {
                    // With the same box and source, the scale is min(2, 1) = 1. The result is
                    // 100x100 at x = 50, leaving empty bands at the sides.
                    double sc = Math.Min(bw / srcW, bh / srcH);
                    double ow = srcW * sc, oh = srcH * sc;
                    return (bx + (bw - ow) / 2.0, by + (bh - oh) / 2.0, ow, oh);
                }
        }
    }
}
