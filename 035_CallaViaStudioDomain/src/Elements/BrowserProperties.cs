/*
 * Holds the settings of a browser content item and keeps them normalized. Each setter clamps or
 * replaces out-of-range input, skips values that did not change, and reports a change through
 * Notify, which raises both Changed and PropertyChanged. While IsMap is on, the address and the
 * map view are linked: a new address refreshes latitude, longitude, zoom and style from its query,
 * and all properties are signalled as changed. ExportProperties and ImportProperties move the
 * state through a string-keyed dictionary whose numbers are doubles or JSON elements. BeginBatch
 * silences Notify until the outermost scope is disposed, which then raises one combined
 * notification.
 */
using System.Globalization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace CallaVia.Studio.Domain.Elements;

public sealed class BrowserProperties : IElementProperties, INotifyPropertyChanged
{
    public const string DefaultAddress = "https://google.com/";

    private bool _useIsolatedSession;

    public bool UseIsolatedSession
    {
        get => _useIsolatedSession;
        set
        {
            if (_useIsolatedSession == value) return;
            _useIsolatedSession = value;
            Notify();
        }
    }

    private double _zoomFactor = 1.0;

    public double ZoomFactor
    {
        get => _zoomFactor;
        set
        {
            // A zoom that is non-finite, zero or negative falls back to 1.0, so setting -2 or NaN
            // stores 1.0 instead of being ignored.
            var v = double.IsFinite(value) && value > 0 ? value : 1.0;
            if (_zoomFactor == v) return;
            _zoomFactor = v;
            Notify();
        }
    }

    private bool _showUrl = true;

    public bool ShowUrl
    {
        get => _showUrl;
        set
        {
            if (_showUrl == value) return;
            _showUrl = value;
            Notify();
        }
    }

    private string _address = DefaultAddress;
    /// <summary>
    /// Starts true only when running on Windows; the setter lets a host override it later.
    /// </summary>
    private bool _isSupported = OperatingSystem.IsWindows();

    public string Address
    {
        get => _address;
        set
        {
            // Treat null as "".
            value ??= string.Empty;
            if (string.Equals(_address, value, StringComparison.Ordinal)) return;
            _address = value;
            // In map mode, the query of the new address is written straight into the map fields,
            // bypassing their setters. An empty property name is therefore raised so that bound
            // observers treat every property as possibly changed.
            if (_isMap)
            {
                ReadMapViewFromAddress(value);
                Notify(string.Empty);
            }
            else
            {
                Notify();
            }
        }
    }

    public bool IsSupported
    {
        get => _isSupported;
        set
        {
            if (_isSupported == value) return;
            _isSupported = value;
            Notify();
        }
    }

    private int _scrollbarMode;

    public int ScrollbarMode
    {
        get => _scrollbarMode;
        set
        {
            // Out-of-range values are pinned, not rejected: 5 becomes 2 and -1 becomes 0.
            value = Math.Clamp(value, 0, 2);
            if (_scrollbarMode == value) return;
            _scrollbarMode = value;
            Notify();
        }
    }

    private bool _isMap;

    public bool IsMap
    {
        get => _isMap;
        set
        {
            if (_isMap == value) return;
            _isMap = value;
            // Turning map mode on re-reads the view from the current address; turning it off
            // leaves the map fields as they were.
            if (value)
            {
                ReadMapViewFromAddress(_address);
                Notify(string.Empty);
            }
            else
            {
                Notify();
            }
        }
    }

    public const double DefaultMapLatitude = 55.751244;
    public const double DefaultMapLongitude = 37.618423;
    public const int DefaultMapZoom = 4;

    /// <summary>Map center latitude in degrees (–90..90).</summary>
    private double _mapLatitude = DefaultMapLatitude;
    public double MapLatitude
    {
        get => _mapLatitude;
        set
        {
            // Non-finite input is ignored and the current latitude is kept, unlike ZoomFactor,
            // which resets. Finite input is clamped, so 120 becomes 90.
            if (!double.IsFinite(value)) return;
            var v = Math.Clamp(value, -90.0, 90.0);
            // A change smaller than 1e-6 degrees counts as equal and raises nothing.
            if (Math.Abs(_mapLatitude - v) < 1e-6) return;
            _mapLatitude = v;
            Notify();
        }
    }

    private double _mapLongitude = DefaultMapLongitude;
    /// <summary>Map center longitude in degrees (–180..180).</summary>
    public double MapLongitude
    {
        get => _mapLongitude;
        set
        {
            if (!double.IsFinite(value)) return;
            // Follows the same rules as latitude: non-finite input is ignored, 200 is clamped to
            // 180, and changes below 1e-6 are dropped.
            var v = Math.Clamp(value, -180.0, 180.0);
            if (Math.Abs(_mapLongitude - v) < 1e-6) return;
            _mapLongitude = v;
            Notify();
        }
    }

    private int _mapZoom = DefaultMapZoom;
    /// <summary>Map zoom level (1 = whole world .. 19 = street level).</summary>
    public int MapZoom
    {
        get => _mapZoom;
        set
        {
            // Zoom 0 becomes 1 and 25 becomes 19.
            var v = Math.Clamp(value, 1, 19);
            if (_mapZoom == v) return;
            _mapZoom = v;
            Notify();
        }
    }

    public void ResetMapView()
    {
        // The batch merges the three setter notifications into one, raised on dispose. That
        // notification fires even when the view already held the defaults.
        using var batch = BeginBatch();
        MapLatitude = DefaultMapLatitude;
        MapLongitude = DefaultMapLongitude;
        MapZoom = DefaultMapZoom;
    }

    private int _mapStyleIndex;
    /// <summary>
    /// Map tile style:
    /// 0 — <c>minimal</c>,
    /// 1 — <c>topographic</c>.
    /// </summary>
    public int MapStyleIndex
    {
        get => _mapStyleIndex;
        set
        {
            // Any index outside 0..1 is pinned to the nearer end.
            var v = Math.Clamp(value, 0, 1);
            if (_mapStyleIndex == v) return;
            _mapStyleIndex = v;
            Notify();
        }
    }

    /// <summary>
    /// Integer settings are written as doubles, because AsDouble in ImportProperties accepts only a
    /// double or a JSON number when reading the bag back.
    /// </summary>
    public Dictionary<string, object?> ExportProperties() => new()
    {
        ["address"] = _address,
        ["isMap"] = _isMap,
        ["mapLatitude"] = _mapLatitude,
        ["mapLongitude"] = _mapLongitude,
        ["mapZoom"] = (double)_mapZoom,
        ["mapStyleIndex"] = (double)_mapStyleIndex,
        ["scrollbarMode"] = (double)_scrollbarMode,
        ["zoomFactor"] = _zoomFactor,
        ["showUrl"] = _showUrl,
        ["useIsolatedSession"] = _useIsolatedSession
    };

    public void ImportProperties(Dictionary<string, object?> dict)
    {
        // Fields are assigned directly here. Disposing the batch at the end raises Changed once,
        // plus PropertyChanged with PropertyChangedCache.Empty.
        using var batch = BeginBatch();

        var zoom = AsDouble(dict, "zoomFactor");
        // A zoomFactor key that is present but non-finite or not positive resets to 1.0. A missing
        // key keeps the current zoom.
        if (zoom is { } zf) _zoomFactor = double.IsFinite(zf) && zf > 0 ? zf : 1.0;

        var showUrl = AsBool(dict, "showUrl");
        if (showUrl is { } su) _showUrl = su;

        var isolated = AsBool(dict, "useIsolatedSession");
        if (isolated is { } iso) _useIsolatedSession = iso;

        // Unlike the other keys, a missing or non-numeric scrollbarMode resets to 0. A value of
        // 1.9 is clamped and then truncated to 1.
        _scrollbarMode = AsDouble(dict, "scrollbarMode") is { } sb && double.IsFinite(sb)
            ? (int)Math.Clamp(sb, 0, 2) : 0;

        // "address" takes precedence over the legacy "text" key. Either may
        // arrive as a string or a deserialized JsonElement.
        if (AsString(dict, "address") is { } addr)
            _address = addr;
        else if (AsString(dict, "text") is { } txt)
            _address = txt;

        // Payloads without the map keys fall back to the address and the
        // current default view.
        if (AsBool(dict, "isMap") is { } im) _isMap = im;
        else _isMap = LooksLikeBundledMapAddress(_address);
        // Explicit map keys are applied after isMap is settled. Each is clamped, and zoom and
        // style are truncated first, so 4.8 becomes zoom 4.
        if (AsDouble(dict, "mapLatitude") is { } mLat && double.IsFinite(mLat))
            _mapLatitude = Math.Clamp(mLat, -90, 90);
        if (AsDouble(dict, "mapLongitude") is { } mLon && double.IsFinite(mLon))
            _mapLongitude = Math.Clamp(mLon, -180, 180);
        if (AsDouble(dict, "mapZoom") is { } mZ && double.IsFinite(mZ))
            _mapZoom = Math.Clamp((int)mZ, 1, 19);
        if (AsDouble(dict, "mapStyleIndex") is { } mS && double.IsFinite(mS))
            _mapStyleIndex = Math.Clamp((int)mS, 0, 1);
        // The address query is read only when the bag has no mapLatitude key at all, even an
        // unreadable one. When it is read, any lat, lon, z or style in the query overrides the
        // values applied just above.
        if (_isMap && !dict.ContainsKey("mapLatitude"))
            ReadMapViewFromAddress(_address);
    }

    private static string? AsString(Dictionary<string, object?> dict, string key)
    {
        // Accepts a plain string or a JSON string element. Any other kind yields null, so the
        // caller keeps its fallback.
        if (!dict.TryGetValue(key, out var v) || v is null) return null;
        return v switch
        {
            string s => s,
            JsonElement { ValueKind: JsonValueKind.String } je => je.GetString(),
            _ => null
        };
    }

    private static bool? AsBool(Dictionary<string, object?> dict, string key)
    {
        // Only a real bool or a JSON true/false counts; the string "true" or the number 1 yields
        // null.
        if (!dict.TryGetValue(key, out var v) || v is null) return null;
        return v switch
        {
            bool b => b,
            JsonElement { ValueKind: JsonValueKind.True or JsonValueKind.False } je => je.GetBoolean(),
            _ => null
        };
    }

    /// <summary>
    /// Reads a JSON number as double; returns null when absent or not numeric.
    /// </summary>
    private static double? AsDouble(Dictionary<string, object?> dict, string key)
    {
        // A boxed int, long or float does not match either case and yields null, which is why
        // exports widen integers to double.
        if (!dict.TryGetValue(key, out var v) || v is null) return null;
        switch (v)
        {
            case double d:
                return d;
            case JsonElement { ValueKind: JsonValueKind.Number } je
                when je.TryGetDouble(out var jd):
                return jd;
        }
        return null;
    }

    /// <summary>
    /// Fills in lat/lon/zoom/map-style from the query of a map address
    /// (<c>?lat=…&amp;lon=…&amp;z=…&amp;style=…</c>).
    /// </summary>
    private void ReadMapViewFromAddress(string address)
    {
        // Relative or unparsable addresses leave the map fields untouched. The fields are written
        // directly without notifying, so callers raise the notification themselves.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)) return;
        // The leading '?' is removed before splitting. For example,
        // ...?lat=10&lon=20&z=25&style=Topographic sets latitude 10, longitude 20, zoom 19 after
        // clamping, and style 1.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splitting at the first '=' only keeps any further '=' inside the value. Parts
            // without '=' are skipped.
            var kv = pair.Split('=', 2);
            if (kv.Length != 2) continue;
            var value = Uri.UnescapeDataString(kv[1]);
            switch (kv[0])
            {
                // Numbers are parsed with the invariant culture, so '.' is the decimal mark.
                // Unparsable or non-finite values leave the field as it was, and unknown keys are
                // ignored.
                case "lat" when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) && double.IsFinite(lat):
                    _mapLatitude = Math.Clamp(lat, -90, 90);
                    break;
                case "lon" when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lon) && double.IsFinite(lon):
                    _mapLongitude = Math.Clamp(lon, -180, 180);
                    break;
                case "z" when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var z):
                    _mapZoom = Math.Clamp(z, 1, 19);
                    break;
                case "style":
                    // Any style value other than topographic (case ignored) selects 0.
                    _mapStyleIndex = value.Equals("topographic", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    break;
            }
        }
    }

    private static bool LooksLikeBundledMapAddress(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)) return false;
        var path = uri.IsFile ? uri.LocalPath : uri.AbsolutePath;
        var normalized = path.Replace('\\', '/');
        return normalized.EndsWith("/media/map/index.html", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("/assets/map/index.html", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Disposing the scope decrements the shared counter. Only the dispose that brings it back to
    /// zero raises notifications, so nested batches produce a single one.
    /// </summary>
    public readonly struct BatchScope : IDisposable
    {
        private readonly BrowserProperties _p;
        public BatchScope(BrowserProperties p) => _p = p;

        public void Dispose()
        {
            var remaining = Interlocked.Decrement(ref _p._suppressCount);
            // If the counter drops below zero, it is reset to zero and nothing is raised.
            if (remaining < 0)
            {
                _ = Interlocked.Exchange(ref _p._suppressCount, 0);
                return;
            }

            if (remaining == 0)
            {
                // ContentNotificationDispatch runs every Changed handler and rethrows their
                // failures afterwards. PropertyChanged is raised only once that call has returned.
                ContentNotificationDispatch.Publish(_p.Changed);
                _p.PropertyChanged?.Invoke(_p, PropertyChangedCache.Empty);
            }
        }
    }

    /// <summary>
    /// Counts open batches; Notify stays silent while it is above zero. It is changed only through
    /// Interlocked, so concurrent begin and dispose calls update it atomically.
    /// </summary>
    private int _suppressCount;

    /// <summary>Fires when a host-level navigation command has been requested.</summary>
    public event Action<BrowserNavAction>? NavActionRequested;

    // Navigation requests only raise NavActionRequested; they never raise Changed.
    public void RequestBack() => NavActionRequested?.Invoke(BrowserNavAction.Back);
    public void RequestForward() => NavActionRequested?.Invoke(BrowserNavAction.Forward);
    public void RequestReload() => NavActionRequested?.Invoke(BrowserNavAction.Reload);

    public BatchScope BeginBatch()
    {
        // Each call must be paired with disposing the returned scope, typically through using;
        // otherwise notifications stay suppressed.
        Interlocked.Increment(ref _suppressCount);
        return new BatchScope(this);
    }

    /// <summary>
    /// Raised for all changes — both granular property-change notifications
    /// (from INotifyPropertyChanged setters) and bulk mutations.
    /// </summary>
    public event Action? Changed;
    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify([CallerMemberName] string? propertyName = null)
    {
        // Inside a batch, the change is not reported here but in bulk when the batch closes.
        if (Volatile.Read(ref _suppressCount) > 0) return;
        ContentNotificationDispatch.Publish(Changed);
        // Publish to observers that registered via INotifyPropertyChanged
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
