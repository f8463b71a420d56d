/*
 * Holds a source element's settings and normalizes each input: the name is capped at 512
 * characters, bandwidth and sync mode are clamped to 0–1, stretch to 0–3, and rotation is wrapped
 * into [0, 360). Real changes raise Changed, then PropertyChanged. A counter incremented by
 * BeginBatch and decremented when the returned scope is disposed silences per-property
 * notifications. The dispose that brings the counter back to zero raises one Changed and one
 * empty-name PropertyChanged. ImportProperties writes fields directly inside such a batch, so an
 * import with no other batch open ends in one notification pair, even when nothing changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CallaVia.Studio.Domain.Elements;

public sealed class NdiSourceProperties : IElementProperties, INotifyPropertyChanged
{
    public event Action? Changed;
    public event PropertyChangedEventHandler? PropertyChanged;

    private string _sourceName = string.Empty;
    private int _bandwidth;
    private bool _allowVideoFields = true;
    private int _syncMode;
    private int _stretch = 2;                        // 0..3
    private double _rotation;                        // degrees

    public string SourceName
    {
        get => _sourceName;
        set
        {
            // Null or empty becomes empty; longer names keep their first 512 characters.
            var normalized = Cap(value, 512);
            if (!string.Equals(_sourceName, normalized, StringComparison.Ordinal))
            {
                _sourceName = normalized;
                Notify();
            }
        }
    }

    public int Bandwidth
    {
        get => _bandwidth;
        set
        {
            // Out-of-range values are clamped rather than rejected; for example, 5 becomes 1 and
            // -2 becomes 0.
            var normalized = Math.Clamp(value, 0, 1);
            if (_bandwidth != normalized)
            {
                _bandwidth = normalized;
                Notify();
            }
        }
    }

    public bool AllowVideoFields
    {
        get => _allowVideoFields;
        set
        {
            if (_allowVideoFields != value)
            {
                _allowVideoFields = value;
                Notify();
            }
        }
    }

    public int SyncMode
    {
        get => _syncMode;
        set
        {
            var normalized = Math.Clamp(value, 0, 1);
            if (_syncMode != normalized)
            {
                _syncMode = normalized;
                Notify();
            }
        }
    }

    public int Stretch
    {
        get => _stretch;
        set
        {
            var normalized = Math.Clamp(value, 0, 3);
            if (_stretch != normalized)
            {
                _stretch = normalized;
                Notify();
            }
        }
    }

    public double Rotation
    {
        get => _rotation;
        set
        {
            // Wraps negative inputs too: -90 gives ((-90 % 360) + 360) % 360 = 270. NaN or
            // infinity becomes 0.
            var normalized = double.IsFinite(value) ? ((value % 360) + 360) % 360 : 0;
            // Differences of 0.01 degree or less are neither stored nor notified; for example,
            // setting 90.005 while 90 is stored keeps 90.
            if (Math.Abs(_rotation - normalized) > 0.01)
            {
                _rotation = normalized;
                Notify();
            }
        }
    }

    /// <summary>
    /// Integer settings are exported as doubles, the only numeric type ImportProperties reads back
    /// for them.
    /// </summary>
    public Dictionary<string, object> ExportProperties() => new()
    {
        ["sourceName"] = _sourceName,
        ["bandwidth"] = (double)_bandwidth,
        ["allowVideoFields"] = _allowVideoFields,
        ["syncMode"] = (double)_syncMode,
        ["stretch"] = (double)_stretch,
        ["rotation"] = _rotation,
    };

    /// <summary>
    /// Values of the wrong type are skipped and keep the current field. Non-finite doubles fall
    /// back to 0, or 2 for stretch. Fractions truncate toward zero before clamping, so a stretch of
    /// 2.7 becomes 2.
    /// </summary>
    public void ImportProperties(Dictionary<string, object> dict)
    {
        using var batch = BeginBatch();
        if (dict.TryGetValue("sourceName", out var s) && s is string str)
            _sourceName = Cap(str, 512);
        if (dict.TryGetValue("bandwidth", out var b) && b is double d)
            _bandwidth = double.IsFinite(d) ? Math.Clamp((int)d, 0, 1) : 0;
        if (dict.TryGetValue("allowVideoFields", out var avf) && avf is bool av)
            _allowVideoFields = av;
        if (dict.TryGetValue("syncMode", out var sm) && sm is double smd)
            _syncMode = double.IsFinite(smd) ? Math.Clamp((int)smd, 0, 1) : 0;
        if (dict.TryGetValue("stretch", out var st) && st is double std)
            _stretch = double.IsFinite(std) ? Math.Clamp((int)std, 0, 3) : 2;
        if (dict.TryGetValue("rotation", out var rot) && rot is double rdd)
        {
            var normalized = double.IsFinite(rdd) ? ((rdd % 360) + 360) % 360 : 0;
            _rotation = normalized;
        }
    }

    private static string Cap(string? s, int max)
        => string.IsNullOrEmpty(s) ? string.Empty : (s.Length > max ? s[..max] : s);

    /// <summary>
    /// Depth of open batches; Notify stays silent while it is above zero.
    /// </summary>
    private int _suppressCount;

    /// <summary>Suppress change notifications for bulk updates. IDisposable.</summary>
    public readonly struct BatchScope : IDisposable
    {
        private readonly NdiSourceProperties _p;
        public BatchScope(NdiSourceProperties p) => _p = p;
        public void Dispose()
        {
            // Disposing more often than BeginBatch was called drives the count below zero; it is
            // then reset to zero and nothing is published.
            var count = Interlocked.Decrement(ref _p._suppressCount);
            if (count < 0)
            {
                Interlocked.Exchange(ref _p._suppressCount, 0);
                return;
            }
            if (count == 0)
            {
                ContentNotificationDispatch.Publish(_p.Changed);
                _p.PropertyChanged?.Invoke(_p, PropertyChangedCache.Empty);
            }
        }
    }

    public BatchScope BeginBatch()
    {
        Interlocked.Increment(ref _suppressCount);
        return new BatchScope(this);
    }

    /// <summary>
    /// Setters call this without arguments, so CallerMemberName supplies their property name.
    /// </summary>
    private void Notify([CallerMemberName] string? propertyName = null)
    {
        if (Volatile.Read(ref _suppressCount) > 0) return;
        ContentNotificationDispatch.Publish(Changed);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
