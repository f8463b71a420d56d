/*
 * Keeps the latest input and output device lists as snapshots that readers take without locks. The
 * lists are filled once at construction and replaced later by Refresh or SwapSnapshots. Both
 * compare each new list with the one held through DeviceListsEqual, replace only the lists that
 * differ, and raise DevicesChanged at most once per call. Enumeration goes through two virtual
 * methods, so a subclass can change where the lists come from and still reuse the compare-and-swap
 * logic.
 */
using System;
using System.Collections.Generic;

namespace CallaVia.Studio.Audio;

/// <summary>
/// <see cref="IAudioDeviceService"/> that re-enumerates the device list through an <see cref="IAudioDeviceEnumerator"/>
/// on <see cref="Refresh"/> — swap-on-change, then raises DevicesChanged only if the list actually changed.
/// </summary>
public class PollingAudioDeviceService : IAudioDeviceService, IDisposable
{
    protected readonly IAudioDeviceEnumerator Enumerator;

    /// <summary>
    /// Volatile so that a reference swapped by Refresh on one thread is seen by readers on other
    /// threads; this class replaces each list whole and never edits it in place.
    /// </summary>
    volatile IReadOnlyList<AudioDevice> _inputDevices = Array.Empty<AudioDevice>();
    volatile IReadOnlyList<AudioDevice> _outputDevices = Array.Empty<AudioDevice>();

    public event Action? DevicesChanged;

    public IReadOnlyList<AudioDevice> InputDevices => _inputDevices;
    public IReadOnlyList<AudioDevice> OutputDevices => _outputDevices;

    public AudioDevice? DefaultInput
    {
        // Reads the field once so the scan and the fallback see one snapshot; returns the first
        // IsDefault entry, else the first entry, else null for an empty list.
        get { var list = _inputDevices; foreach (var d in list) if (d.IsDefault) return d; return list.Count > 0 ? list[0] : null; }
    }
    public AudioDevice? DefaultOutput
    {
        // Same choice as DefaultInput, made over the output snapshot.
        get { var list = _outputDevices; foreach (var d in list) if (d.IsDefault) return d; return list.Count > 0 ? list[0] : null; }
    }

    public PollingAudioDeviceService() : this(new FFmpegAudioDeviceEnumerator()) { }

    public PollingAudioDeviceService(IAudioDeviceEnumerator enumerator)
    {
        Enumerator = enumerator ?? throw new ArgumentNullException(nameof(enumerator));
        // A failure here leaves the lists empty instead of failing construction, and an input list
        // already read stays set if the output call throws; overrides of the enumeration methods
        // run before any derived constructor body.
        try
        {
            _inputDevices = EnumerateInputDevices();
            _outputDevices = EnumerateOutputDevices();
        }
        catch (Exception) { /* leave empty; Refresh will recover */ }
    }

    protected virtual IReadOnlyList<AudioDevice> EnumerateInputDevices() => Enumerator.EnumerateInput();
    protected virtual IReadOnlyList<AudioDevice> EnumerateOutputDevices() => Enumerator.EnumerateOutput();

    public void Refresh()
    {
        try
        {
            // Both lists are read before anything is swapped, so an exception from either call
            // leaves both snapshots as they were.
            var newInput = EnumerateInputDevices();
            var newOutput = EnumerateOutputDevices();
            bool inputChanged = !DeviceListsEqual(_inputDevices, newInput);
            bool outputChanged = !DeviceListsEqual(_outputDevices, newOutput);
            if (inputChanged) _inputDevices = newInput;
            if (outputChanged) _outputDevices = newOutput;
            // Handlers run on the thread that called Refresh, and the fields already hold the new
            // lists when they run.
            if (inputChanged || outputChanged) DevicesChanged?.Invoke();
        }
        catch (Exception) { /* a failed refresh keeps the previous snapshot */ }
    }

    /// <summary>
    /// Compares in order and only by Name, Path and IsDefault; AvailableFormats and IsInput are
    /// ignored. For example, the same two devices in swapped order count as a change.
    /// </summary>
    protected static bool DeviceListsEqual(IReadOnlyList<AudioDevice> a, IReadOnlyList<AudioDevice> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            if (!string.Equals(a[i].Name, b[i].Name, StringComparison.Ordinal)) return false;
            if (!string.Equals(a[i].Path, b[i].Path, StringComparison.Ordinal)) return false;
            if (a[i].IsDefault != b[i].IsDefault) return false;
        }
        return true;
    }

    protected void RaiseDevicesChanged() => DevicesChanged?.Invoke();

    /// <summary>
    /// Applies the same compare, swap and notify steps as Refresh, for subclasses that get their
    /// lists some other way; a null list throws when Count is read.
    /// </summary>
    protected void SwapSnapshots(IReadOnlyList<AudioDevice> newInput, IReadOnlyList<AudioDevice> newOutput)
    {
        bool inputChanged = !DeviceListsEqual(_inputDevices, newInput);
        bool outputChanged = !DeviceListsEqual(_outputDevices, newOutput);
        if (inputChanged) _inputDevices = newInput;
        if (outputChanged) _outputDevices = newOutput;
        if (inputChanged || outputChanged) DevicesChanged?.Invoke();
    }

    public virtual void Dispose() { GC.SuppressFinalize(this); }
}
