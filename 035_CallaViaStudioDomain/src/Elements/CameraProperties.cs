/*
 * Holds the settings of a camera content item, together with effect and hardware DTOs and a base
 * path that turns relative effect file paths into absolute ones. Setters normalize their input and
 * notify only on a real change. Notification calls each Changed handler and then each
 * PropertyChanged handler one by one, discarding their exceptions. It is held back while a
 * BeginBatch scope is open. ExportProperties writes numbers as doubles and the DTOs as nested
 * bags, and ImportProperties reads them back inside a single batch.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>
/// Properties panel model for a camera content item bound to a camera device.
/// </summary>
public sealed class CameraProperties : IElementProperties, INotifyPropertyChanged
{
    public event Action? Changed;

    public event PropertyChangedEventHandler? PropertyChanged;

    private string _deviceId = string.Empty;

    public string DeviceId
    {
        get => _deviceId;
        set
        {
            // Null becomes empty and longer ids are cut to 512 characters, so the stored value can
            // differ from the one assigned.
            var v = Cap(value, 512);
            if (string.Equals(_deviceId, v, StringComparison.Ordinal)) return;
            _deviceId = v;
            Notify();
        }
    }

    private string _friendlyName = string.Empty;

    public string FriendlyName
    {
        get => _friendlyName;
        set
        {
            // Follows the same rule as DeviceId, with a 256-character limit.
            var v = Cap(value, 256);
            if (string.Equals(_friendlyName, v, StringComparison.Ordinal)) return;
            _friendlyName = v;
            Notify();
        }
    }

    private int _formatWidth;

    public int FormatWidth
    {
        get => _formatWidth;
        set
        {
            // Negative values are stored as 0.
            var v = Math.Max(0, value);
            if (_formatWidth == v) return;
            _formatWidth = v;
            Notify();
        }
    }

    private int _formatHeight;

    public int FormatHeight
    {
        get => _formatHeight;
        set
        {
            var v = Math.Max(0, value);
            if (_formatHeight == v) return;
            _formatHeight = v;
            Notify();
        }
    }

    private int _formatFps;

    public int FormatFps
    {
        get => _formatFps;
        set
        {
            var v = Math.Max(0, value);
            if (_formatFps == v) return;
            _formatFps = v;
            Notify();
        }
    }

    private bool _isEnabled = true;

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled == value) return;
            _isEnabled = value;
            Notify();
        }
    }

    private int _stretch = 2;

    /// <summary>0=none,1=unify,2=aspect_fit,3=aspect_fill.</summary>
    public int Stretch
    {
        get => _stretch;
        set
        {
            // Values outside 0..3 are pinned to the nearer end.
            var v = Math.Clamp(value, 0, 3);
            if (_stretch == v) return;
            _stretch = v;
            Notify();
        }
    }

    private double _rotation;

    public double Rotation
    {
        get => _rotation;
        set
        {
            // Rotation is wrapped into [0, 360), so -90 becomes 270 and 450 becomes 90. A
            // difference of 0.01 degrees or less counts as no change.
            var v = NormalizeRotation(value);
            if (Math.Abs(_rotation - v) <= 0.01) return;
            _rotation = v;
            Notify();
        }
    }

    private string _resourceBasePath = string.Empty;

    public string ResourceBasePath
    {
        get => _resourceBasePath;
        set
        {
            var v = value ?? string.Empty;
            if (string.Equals(_resourceBasePath, v, StringComparison.Ordinal)) return;
            _resourceBasePath = v;
            // The three absolute paths depend on this base, so their bindings get PropertyChanged
            // alone. Notify then reports ResourceBasePath itself through both events.
            NotifyPropertyChangedOnly(nameof(AbsoluteLutFilePath));
            NotifyPropertyChangedOnly(nameof(AbsoluteMaskFilePath));
            NotifyPropertyChangedOnly(nameof(AbsoluteAiBackgroundImagePath));
            Notify();
        }
    }

    /// <summary>
    /// Computed on each read from ResourceBasePath and the matching effects path, so it changes
    /// whenever either source does.
    /// </summary>
    public string? AbsoluteLutFilePath => ResolveResourcePath(_resourceBasePath, _effects.LutFilePath);

    public string? AbsoluteMaskFilePath => ResolveResourcePath(_resourceBasePath, _effects.MaskFilePath);

    public string? AbsoluteAiBackgroundImagePath => ResolveResourcePath(_resourceBasePath, _effects.AiBackgroundImagePath);

    private CallaVia.Studio.Domain.Serialization.CameraEffectsDto _effects = new();

    public CallaVia.Studio.Domain.Serialization.CameraEffectsDto Effects
    {
        get => _effects;
        set
        {
            // Assigning the same instance returns early, so edits made inside the existing DTO
            // stay unreported until RaiseEffectsChanged is called.
            if (ReferenceEquals(_effects, value)) return;
            // Null is replaced by a fresh DTO, so the Absolute* getters can read _effects without
            // a null check.
            _effects = value ?? new CallaVia.Studio.Domain.Serialization.CameraEffectsDto();
            NotifyPropertyChangedOnly(nameof(AbsoluteLutFilePath));
            NotifyPropertyChangedOnly(nameof(AbsoluteMaskFilePath));
            NotifyPropertyChangedOnly(nameof(AbsoluteAiBackgroundImagePath));
            Notify();
        }
    }

    /// <summary>
    /// Dotted keys naming the three effect file paths. ResourcePropertyKeys exposes this one shared
    /// array as a read-only list.
    /// </summary>
    private static readonly string[] _resourcePropertyKeys =
    [
        "effects.lutFilePath",
        "effects.maskFilePath",
        "effects.aiBackgroundImagePath"
    ];

    public IReadOnlyList<string> ResourcePropertyKeys => _resourcePropertyKeys;

    /// <summary>
    /// For callers that changed Effects in place: it refreshes the derived paths first, then raises
    /// Changed and PropertyChanged for Effects.
    /// </summary>
    public void RaiseEffectsChanged()
    {
        NotifyPropertyChangedOnly(nameof(AbsoluteLutFilePath));
        NotifyPropertyChangedOnly(nameof(AbsoluteMaskFilePath));
        NotifyPropertyChangedOnly(nameof(AbsoluteAiBackgroundImagePath));
        Notify(nameof(Effects));
    }

    private CallaVia.Studio.Domain.Serialization.CameraHardwareDto _hardware = new();

    public CallaVia.Studio.Domain.Serialization.CameraHardwareDto Hardware
    {
        get => _hardware;
        set
        {
            if (ReferenceEquals(_hardware, value)) return;
            _hardware = value ?? new CallaVia.Studio.Domain.Serialization.CameraHardwareDto();
            Notify(nameof(Hardware));
        }
    }

    /// <summary>
    /// Reports in-place edits of the Hardware DTO, which the setter's reference check cannot
    /// detect.
    /// </summary>
    public void RaiseHardwareChanged()
    {
        Notify(nameof(Hardware));
    }

    /// <summary>
    /// Integers are exported as doubles to match the double checks in ImportProperties.
    /// </summary>
    public Dictionary<string, object?> ExportProperties() => new()
    {
        ["deviceId"] = _deviceId,
        ["friendlyName"] = _friendlyName,
        ["formatWidth"] = (double)_formatWidth,
        ["formatHeight"] = (double)_formatHeight,
        ["formatFps"] = (double)_formatFps,
        ["isEnabled"] = _isEnabled,
        ["stretch"] = (double)_stretch,
        ["rotation"] = _rotation,
        ["effects"] = CallaVia.Studio.Domain.Serialization.DtoPropertyBag.ToDict(_effects),
        ["hardware"] = CallaVia.Studio.Domain.Serialization.DtoPropertyBag.ToDict(_hardware)
    };

    public void ImportProperties(Dictionary<string, object?> dict)
    {
        // Fields are written directly under one batch, so observers get a single notification at
        // the end. Only exact CLR types match: string, double, bool or IReadOnlyDictionary. Any
        // other type, including a JSON element, leaves the field unchanged, and so does a missing
        // key.
        using var batch = BeginBatch();

        if (dict.TryGetValue("deviceId", out var dv) && dv is string ds) _deviceId = Cap(ds, 512);
        if (dict.TryGetValue("friendlyName", out var fv) && fv is string fs) _friendlyName = Cap(fs, 256);
        if (dict.TryGetValue("formatWidth", out var wv) && wv is double wd) _formatWidth = NonNegativeInt(wd);
        if (dict.TryGetValue("formatHeight", out var hv) && hv is double hd) _formatHeight = NonNegativeInt(hd);
        if (dict.TryGetValue("formatFps", out var frv) && frv is double frd) _formatFps = NonNegativeInt(frd);
        if (dict.TryGetValue("isEnabled", out var ev) && ev is bool eb) _isEnabled = eb;
        // A non-finite stretch falls back to 2; 5.9 truncates to 5 and then clamps to 3.
        if (dict.TryGetValue("stretch", out var sv) && sv is double sd) _stretch = ClampInt(sd, 0, 3, 2);
        if (dict.TryGetValue("rotation", out var rv) && rv is double rd) _rotation = NormalizeRotation(rd);
        if (dict.TryGetValue("effects", out var efv)
            && efv is IReadOnlyDictionary<string, object?> efd)
        {
            // Effects are rebuilt from a new DTO rather than patched, so values of the previous
            // effects object are not carried over.
            var e = new CallaVia.Studio.Domain.Serialization.CameraEffectsDto();
            CallaVia.Studio.Domain.Serialization.DtoPropertyBag.Apply(e, efd);
            _effects = e;
        }

        if (dict.TryGetValue("hardware", out var hwv)
            && hwv is IReadOnlyDictionary<string, object?> hwd)
            _hardware = CallaVia.Studio.Domain.Serialization.CameraHardwareDto.FromPropertyBag(hwd);
    }

    /// <summary>
    /// Counts open batches; while it is above zero, Notify and NotifyPropertyChangedOnly return
    /// without raising anything.
    /// </summary>
    private int _suppressCount;

    public readonly struct BatchScope : IDisposable
    {
        private readonly CameraProperties _p;
        public BatchScope(CameraProperties p) => _p = p;
        public void Dispose()
        {
            var remaining = Interlocked.Decrement(ref _p._suppressCount);
            if (remaining < 0)
            {
                _ = Interlocked.Exchange(ref _p._suppressCount, 0);
                return;
            }

            // Closing the outermost batch raises Changed and PropertyChanged once, whether or not
            // anything changed inside it.
            if (remaining == 0)
                _p.NotifyObservers(PropertyChangedCache.Empty);
        }
    }

    public BatchScope BeginBatch()
    {
        Interlocked.Increment(ref _suppressCount);
        return new BatchScope(this);
    }

    private static string Cap(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // For example, a 600-character id keeps only its first 512 characters.
        return s.Length <= max ? s : s[..max];
    }

    public static string? ResolveResourcePath(string? resourceBasePath, string? path)
    {
        // Null or whitespace paths come back unchanged. A relative path is joined to a non-empty
        // base with Path.Combine, so base /data and lut.cube give /data/lut.cube. Rooted paths are
        // kept as given.
        if (string.IsNullOrWhiteSpace(path))
            return path;
        if (!string.IsNullOrEmpty(resourceBasePath) && !Path.IsPathRooted(path))
            return Path.Combine(resourceBasePath, path);
        return path;
    }

    private static int NonNegativeInt(double value)
    {
        // NaN, infinities, zero and negatives give 0, and values at or above int.MaxValue
        // saturate. Everything else truncates, so 29.97 fps becomes 29.
        if (!double.IsFinite(value) || value <= 0)
            return 0;
        return value >= int.MaxValue ? int.MaxValue : (int)value;
    }

    private static int ClampInt(double value, int min, int max, int fallback)
    {
        // NaN or infinite input returns the fallback instead of being clamped.
        if (!double.IsFinite(value))
            return fallback;
        return Math.Clamp((int)value, min, max);
    }

    private static double NormalizeRotation(double value)
    {
        if (!double.IsFinite(value))
            return 0;
        // Adding 360 after the first % turns a negative remainder positive, and the second % folds
        // the result back below 360.
        return (value % 360 + 360) % 360;
    }

    private void Notify([CallerMemberName] string? propertyName = null)
    {
        if (Volatile.Read(ref _suppressCount) > 0) return;
        NotifyObservers(new PropertyChangedEventArgs(propertyName));
    }

    // A Changed subscriber must not strand a sibling's INotifyPropertyChanged event.
    private void NotifyObservers(PropertyChangedEventArgs propertyChangedArgs)
    {
        // The delegate is read once into a local, so handlers added or removed while the loop runs
        // do not affect this round.
        var changed = Changed;
        if (changed is not null)
        {
            foreach (var h in changed.GetInvocationList())
            {
                try { ((Action)h)(); }
                catch (Exception) { }
            }
        }

        NotifyPropertyChangedObservers(propertyChangedArgs);
    }

    private void NotifyPropertyChangedOnly(string propertyName)
    {
        // Raises only PropertyChanged, for derived properties that should not trigger Changed.
        // Like Notify, it stays silent during a batch.
        if (Volatile.Read(ref _suppressCount) > 0) return;
        NotifyPropertyChangedObservers(new PropertyChangedEventArgs(propertyName));
    }

    private void NotifyPropertyChangedObservers(PropertyChangedEventArgs propertyChangedArgs)
    {
        var propertyChanged = PropertyChanged;
        if (propertyChanged is null) return;
        foreach (var h in propertyChanged.GetInvocationList())
        {
            try { ((PropertyChangedEventHandler)h)(this, propertyChangedArgs); }
            catch (Exception) { }
        }
    }
}
