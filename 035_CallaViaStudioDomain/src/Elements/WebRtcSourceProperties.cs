/*
 * Holds a WebRTC source element's persisted settings and its unpersisted Runtime* session state,
 * cleaning or clamping most persisted values as they are set. Persisted members raise Changed
 * through ContentNotificationDispatch plus PropertyChanged, while Runtime* members raise
 * PropertyChanged only. BeginBatch defers both until the outermost BatchScope is disposed, which
 * then raises at most one of each. ExportProperties and ImportProperties round-trip only the
 * persisted members under the same keys.
 */
using System.ComponentModel;
using System.Threading;

namespace CallaVia.Studio.Domain.Elements;

public sealed class WebRtcSourceProperties : IElementProperties, INotifyPropertyChanged
{
    private string _sourceId = Guid.NewGuid().ToString();
    private string _displayName = "WebRTC-устройство";
    private double _volume = 1.0;
    private bool _muted;
    private bool _mirrorVideo;
    private int _stretch = (int)StretchType.Center;
    private string? _runtimeSessionId;
    private string? _runtimePairingUrl;
    private DateTimeOffset? _runtimeExpiresAt;
    private WebRtcRuntimeState _runtimeState;
    private WebRtcRuntimeRoute _runtimeRoute;
    private string? _runtimeError;
    /// <summary>
    /// Nesting depth of open BatchScopes; while above zero, Notify and NotifyPropertyChangedOnly
    /// defer instead of raising.
    /// </summary>
    private int _suppressCount;
    private bool _batchChangedContent;

    public event Action? Changed;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Blank input keeps the current id, a parsable GUID is stored in canonical hyphenated form,
    /// and anything else is replaced by a fresh GUID.
    /// </summary>
    public string SourceId { get => _sourceId; set { var normalized = NormalizeSourceId(value, _sourceId); if (Equals(_sourceId, normalized)) return; _sourceId = normalized; Notify(); } }
    public string DisplayName { get => _displayName; set { var normalized = Cap(value, 128); if (Equals(_displayName, normalized)) return; _displayName = normalized; Notify(); } }
    /// <summary>
    /// Non-finite input is ignored, other input is clamped to 0–2 (2.5 becomes 2.0), and a
    /// difference under 0.001 counts as no change.
    /// </summary>
    public double Volume { get => _volume; set { if (!double.IsFinite(value)) return; var normalized = Math.Clamp(value, 0.0, 2.0); if (Math.Abs(_volume - normalized) < 0.001) return; _volume = normalized; Notify(); } }
    public bool Muted { get => _muted; set { if (_muted == value) return; _muted = value; Notify(); } }
    public bool MirrorVideo { get => _mirrorVideo; set { if (_mirrorVideo == value) return; _mirrorVideo = value; Notify(); } }
    public int Stretch { get => _stretch; set { var normalized = Math.Clamp(value, (int)StretchType.None, (int)StretchType.Zoom); if (_stretch == normalized) return; _stretch = normalized; Notify(); } }
    public string? RuntimeSessionId { get => _runtimeSessionId; set { if (Equals(_runtimeSessionId, value)) return; _runtimeSessionId = value; NotifyPropertyChangedOnly(); } }
    public string? RuntimePairingUrl { get => _runtimePairingUrl; set { if (Equals(_runtimePairingUrl, value)) return; _runtimePairingUrl = value; NotifyPropertyChangedOnly(); } }
    public DateTimeOffset? RuntimeExpiresAt { get => _runtimeExpiresAt; set { if (Nullable.Equals(_runtimeExpiresAt, value)) return; _runtimeExpiresAt = value; NotifyPropertyChangedOnly(); } }
    public WebRtcRuntimeState RuntimeState { get => _runtimeState; set { if (_runtimeState == value) return; _runtimeState = value; NotifyPropertyChangedOnly(); } }
    public WebRtcRuntimeRoute RuntimeRoute { get => _runtimeRoute; set { if (_runtimeRoute == value) return; _runtimeRoute = value; NotifyPropertyChangedOnly(); } }
    public string? RuntimeError { get => _runtimeError; set { if (Equals(_runtimeError, value)) return; _runtimeError = value; NotifyPropertyChangedOnly(); } }

    /// <summary>
    /// Runtime* members are left out; stretch is written as a double because ImportProperties
    /// accepts only a double for that key.
    /// </summary>
    public Dictionary<string, object?> ExportProperties() => new()
    {
        ["sourceId"] = _sourceId,
        ["displayName"] = _displayName,
        ["volume"] = _volume,
        ["muted"] = _muted,
        ["mirrorVideo"] = _mirrorVideo,
        ["stretch"] = (double)_stretch
    };

    public void ImportProperties(Dictionary<string, object?> dict)
    {
        // The batch folds the direct field writes into one notification pair, and the flag is set
        // first so Changed fires even if nothing differed. A missing key or a value of another
        // type, such as a boxed int for volume, leaves the field as it was; non-finite volume
        // falls back to 1.0 and non-finite stretch to Center, and stretch is truncated before
        // clamping, so 2.7 becomes 2.
        using var _ = BeginBatch();
        _batchChangedContent = true;
        if (dict.TryGetValue("sourceId", out var sid) && sid is string s) _sourceId = NormalizeSourceId(s, _sourceId);
        if (dict.TryGetValue("displayName", out var dn) && dn is string d) _displayName = Cap(d, 128);
        if (dict.TryGetValue("volume", out var vol) && vol is double n) _volume = double.IsFinite(n) ? Math.Clamp(n, 0, 2.0) : 1.0;
        if (dict.TryGetValue("muted", out var m) && m is bool b) _muted = b;
        if (dict.TryGetValue("mirrorVideo", out var mv) && mv is bool mb) _mirrorVideo = mb;
        if (dict.TryGetValue("stretch", out var st) && st is double sd) _stretch = double.IsFinite(sd) ? Math.Clamp((int)sd, (int)StretchType.None, (int)StretchType.Zoom) : (int)StretchType.Center;
    }

    public BatchScope BeginBatch()
    {
        // Each call must be matched by disposing the returned scope, or notifications stay
        // suppressed.
        Interlocked.Increment(ref _suppressCount);
        return new BatchScope(this);
    }

    public readonly struct BatchScope : IDisposable
    {
        private readonly WebRtcSourceProperties _properties;
        public BatchScope(WebRtcSourceProperties properties) => _properties = properties;
        public void Dispose()
        {
            var remaining = Interlocked.Decrement(ref _properties._suppressCount);
            if (remaining < 0)
            {
                Interlocked.Exchange(ref _properties._suppressCount, 0);
                return;
            }

            // Only the outermost scope raises; exchanging the flag clears it for the next batch,
            // and PropertyChanged is raised once whether persisted members, Runtime* members or
            // neither changed.
            if (remaining == 0)
            {
                // A batch that set only Runtime* members changed nothing persisted: no Changed.
                if (Interlocked.Exchange(ref _properties._batchChangedContent, false))
                    ContentNotificationDispatch.Publish(_properties.Changed);
                _properties.PropertyChanged?.Invoke(_properties, PropertyChangedCache.Empty);
            }
        }
    }

    /// <summary>
    /// Null or empty gives an empty string; longer text keeps its first max characters, so 130
    /// characters become 128.
    /// </summary>
    private static string Cap(string? value, int max) =>
        string.IsNullOrEmpty(value) ? string.Empty : value.Length <= max ? value : value[..max];

    private static string NormalizeSourceId(string? value, string currentSourceId)
    {
        if (string.IsNullOrWhiteSpace(value))
            return currentSourceId;
        if (Guid.TryParse(value, out var parsed))
            return parsed.ToString("D");

        // Drawing until the new id differs from the current one guarantees that a rejected value
        // still produces a change the setter notifies.
        string replacement;
        do
        {
            replacement = Guid.NewGuid().ToString("D");
        } while (string.Equals(replacement, currentSourceId, StringComparison.Ordinal));
        return replacement;
    }

    private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Inside a batch only the content flag is kept; the property name is dropped because the
        // closing scope raises a single PropertyChanged.
        if (Volatile.Read(ref _suppressCount) > 0)
        {
            _batchChangedContent = true;
            return;
        }
        ContentNotificationDispatch.Publish(Changed);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // The Runtime* members are not persisted, so they raise PropertyChanged only, not a content change.
    private void NotifyPropertyChangedOnly([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (Volatile.Read(ref _suppressCount) > 0)
            return;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
