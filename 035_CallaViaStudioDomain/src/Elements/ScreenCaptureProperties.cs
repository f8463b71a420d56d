/*
 * Holds the settings of a screen capture element and tells listeners when they change. The setters
 * clamp each value to its range and notify only when the stored value actually changes, through
 * both Changed (sent via ContentNotificationDispatch.Publish) and PropertyChanged.
 * ExportProperties and ImportProperties carry the settings through a dictionary in which numbers
 * are doubles. BeginBatch opens a nestable scope that silences notifications until the outermost
 * scope is disposed, which then raises one combined notification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>
/// Screen capture element properties.
/// </summary>
public sealed class ScreenCaptureProperties : IElementProperties, INotifyPropertyChanged
{
    public event Action? Changed;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// These are the two values CaptureMode can hold, matching its 0 to 1 clamp.
    /// </summary>
    public const int ModeScreen = 0;
    public const int ModeWindow = 1;

    private int _captureMode;
    private string _selectedDeviceId = string.Empty;
    private string _inputWindowId = string.Empty;
    private bool _showCursor;
    private int _targetFps = 30;
    private int _stretch = 2;
    private int _screenIndex = 0;

    public int CaptureMode
    {
        get => _captureMode;
        set
        {
            // Out-of-range values are pulled to the nearest end, for example 5 becomes 1 and -3
            // becomes 0.
            var c = Math.Clamp(value, 0, 1);
            if (_captureMode != c) { _captureMode = c; Notify(); }
        }
    }

    public string SelectedDeviceId
    {
        get => _selectedDeviceId;
        set
        {
            if (!string.Equals(_selectedDeviceId, value, StringComparison.Ordinal))
            { _selectedDeviceId = value ?? string.Empty; Notify(); }
        }
    }

    public string InputWindowId
    {
        get => _inputWindowId;
        set
        {
            // The value is normalized before the comparison, so assigning null while the field is
            // already empty changes nothing and sends no notification.
            var v = value ?? string.Empty;
            if (string.Equals(_inputWindowId, v, StringComparison.Ordinal)) return;
            _inputWindowId = v;
            Notify();
        }
    }

    public bool ShowCursor
    {
        get => _showCursor;
        set { if (_showCursor == value) return; _showCursor = value; Notify(); }
    }

    public int TargetFps
    {
        get => _targetFps;
        set
        {
            // For example 0 is stored as 1 and 240 as 120.
            var c = Math.Clamp(value, 1, 120);
            if (_targetFps != c) { _targetFps = c; Notify(); }
        }
    }

    public int Stretch
    {
        get => _stretch;
        set
        {
            var c = Math.Clamp(value, 0, 3);
            if (_stretch != c) { _stretch = c; Notify(); }
        }
    }

    public int ScreenIndex
    {
        get => _screenIndex;
        set
        {
            // No clamp here: any int, including a negative one, is stored.
            if (_screenIndex != value) { _screenIndex = value; Notify(); }
        }
    }

    /// <summary>
    /// Ints are boxed as doubles because ImportProperties only accepts doubles for these keys.
    /// </summary>
    public Dictionary<string, object> ExportProperties() => new()
    {
        ["captureMode"] = (double)_captureMode,
        ["selectedDeviceId"] = _selectedDeviceId,
        ["inputWindowId"] = _inputWindowId,
        ["showCursor"] = _showCursor,
        ["targetFps"] = (double)_targetFps,
        ["stretch"] = (double)_stretch,
        ["screenIndex"] = (double)_screenIndex
    };

    public void ImportProperties(Dictionary<string, object> dict)
    {
        // Fields are written directly rather than through the setters, so the batch's disposal
        // produces the single notification for the import, unless an outer batch is still open.
        using var _ = BeginBatch();
        // A missing key or a value of the wrong type leaves the field as it is. A NaN or infinite
        // value resets the field to its default. A fractional value is truncated before clamping,
        // so 2.7 becomes 2 and then clamps to 1.
        if (dict.TryGetValue("captureMode", out var cm) && cm is double cmd)
            _captureMode = double.IsFinite(cmd) ? Math.Clamp((int)cmd, 0, 1) : 0;
        if (dict.TryGetValue("selectedDeviceId", out var sdi) && sdi is string sds)
            _selectedDeviceId = sds;
        if (dict.TryGetValue("inputWindowId", out var iwi) && iwi is string iws)
            _inputWindowId = iws;
        if (dict.TryGetValue("showCursor", out var sc) && sc is bool scb)
            _showCursor = scb;
        if (dict.TryGetValue("targetFps", out var fps) && fps is double fpsd)
            _targetFps = double.IsFinite(fpsd) ? Math.Clamp((int)fpsd, 1, 120) : 30;
        if (dict.TryGetValue("stretch", out var st) && st is double std)
            _stretch = double.IsFinite(std) ? Math.Clamp((int)std, 0, 3) : 2;
        if (dict.TryGetValue("screenIndex", out var si) && si is double sid)
        {
            var v = sid;
            _screenIndex = (int)v; // keep unbounded index
        }
    }

    public BatchScope BeginBatch()
    {
        // The counter allows nesting: each open scope adds one, and only the last Dispose brings
        // it back to zero.
        Interlocked.Increment(ref _suppressCount);
        return new BatchScope(this);
    }

    private int _suppressCount;

    public readonly struct BatchScope : IDisposable
    {
        private readonly ScreenCaptureProperties _p;

        public BatchScope(ScreenCaptureProperties p)
        {
            _p = p;
        }

        public void Dispose()
        {
            var n = Interlocked.Decrement(ref _p._suppressCount);
            // Extra Dispose calls would push the count below zero, so it is reset to zero without
            // notifying.
            if (n < 0)
            {
                Interlocked.Exchange(ref _p._suppressCount, 0);
            }
            else if (n == 0)
            {
                ContentNotificationDispatch.Publish(_p.Changed);
                _p.PropertyChanged?.Invoke(_p, PropertyChangedCache.Empty);
            }
        }
    }

    private void Notify([CallerMemberName] string? propertyName = null)
    {
        // While any batch is open, single-property notifications are dropped; the batch end
        // reports the change instead.
        if (Volatile.Read(ref _suppressCount) > 0) return;
        ContentNotificationDispatch.Publish(Changed);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
