using System.ComponentModel;
using System.Globalization;
using System.IO;
using Avalonia.Threading;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels.Audio;

/// <summary>One diagnostic row per active source.</summary>
/// <param name="Name">Display name.</param>
/// <param name="Identity">Stable backend and source identity.</param>
/// <param name="Epoch">Current source observation epoch.</param>
/// <param name="Timing">Authority providing the observation.</param>
/// <param name="Age">Observation age in milliseconds.</param>
/// <param name="Correction">Current signed correction in parts per million.</param>
/// <param name="Buffer">Retained pending frames.</param>
/// <param name="Detail">Compact state explanation.</param>
/// <param name="IsWarning">Whether the row should use the warning surface and text.</param>
public sealed record AudioDiagnosticSourceRow(
    string Name,
    string Identity,
    string Epoch,
    string Timing,
    string Age,
    string Correction,
    string Buffer,
    string Detail,
    bool IsWarning);

/// <summary>Lifecycle owner and read-only projection for the playback loop's telemetry tap.</summary>
public sealed class AudioDiagnosticsViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly Func<IReadOnlyList<AudioDiagnosticsSnapshot>> _read;
    private readonly DispatcherTimer? _timer;
    private IReadOnlyList<AudioDiagnosticsSnapshot> _snapshots = Array.Empty<AudioDiagnosticsSnapshot>();
    private string _error = string.Empty;
    private bool _disposed;
    private bool _exporting;

    /// <summary>The calibration controls whose target this telemetry sits beside.</summary>
    public AudioMixerViewModel Mixer { get; }

    /// <summary>The current export or tap error, if any.</summary>
    public string Error => _error;

    /// <summary>Whether <see cref="Error"/> carries content rather than an empty string.</summary>
    public bool HasError => _error.Length > 0;

    /// <summary>Whether the active backend has supplied per-source measurements.</summary>
    public bool HasSources => Sources.Count > 0;

    /// <summary>Whether diagnostics can be serialized.</summary>
    public bool CanExport => !_exporting && _snapshots.Any(static snapshot => snapshot.Latest is not null);

    /// <summary>Raised after refresh, export, cultural, or error state changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Observes the production render-thread diagnostic tap.</summary>
    public AudioDiagnosticsViewModel(AudioMixerViewModel mixer)
        : this(mixer, () => MetricsExporter.GetAudioDiagnosticsSnapshots(includeHistory: true), startTimer: true)
    {
    }

    internal AudioDiagnosticsViewModel(
        AudioMixerViewModel mixer,
        Func<IReadOnlyList<AudioDiagnosticsSnapshot>> read,
        bool startTimer)
    {
        Mixer = mixer ?? throw new ArgumentNullException(nameof(mixer));
        _read = read ?? throw new ArgumentNullException(nameof(read));
        Mixer.PropertyChanged += OnMixerChanged;
        LocalizationManager.Instance.CultureChanged += Refresh;
        // Builds the rows once before the timer starts, so the first render already has text. When
        // startTimer is false, later refreshes happen only on culture change or through explicit
        // calls.
        Refresh();
        if (!startTimer)
            return;
        // Background priority places the 250 ms refresh behind input and render work on the UI
        // dispatcher.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => Refresh());
        _timer.Start();
    }

    /// <summary>Per-source observations from the latest available frame.</summary>
    public IReadOnlyList<AudioDiagnosticSourceRow> Sources { get; private set; } = Array.Empty<AudioDiagnosticSourceRow>();
    /// <summary>Program-edge counter summary.</summary>
    public string ProgramText { get; private set; } = string.Empty;
    /// <summary>Monitor sink and worklet summary.</summary>
    public string MonitorText { get; private set; } = string.Empty;
    /// <summary>Program edge signed-correction history.</summary>
    public string HistoryText { get; private set; } = string.Empty;
    /// <summary>Active/inactive loop and overflow summary.</summary>
    public string StatusText { get; private set; } = string.Empty;

    /// <summary>Freshly observed signed loudness difference from the target, or a no-data label.</summary>
    public string TargetDifferenceText { get; private set; } = "—";

    /// <summary>
    /// Rebuilds every displayed row from the latest immutable tap snapshots. Callers must invoke this
    /// on the UI thread because the result properties are observable.
    /// </summary>
    /// <remarks>
    /// Reads backend diagnostics outside the lock-protected snapshot buffers. A future driver must keep
    /// the same UI-thread/no-render-lock obligation.
    /// </remarks>
    internal void Refresh()
    {
        // The timer or a culture-change event can still fire after Dispose, and this guard stops
        // any rebuild in that case.
        if (_disposed)
            return;
        _snapshots = _read();

        List<AudioDiagnosticSourceRow> rows = new();
        List<string> programLines = new();
        List<string> monitorLines = new();
        int active = 0;
        int history = 0;
        long dropped = 0;
        foreach (AudioDiagnosticsSnapshot snapshot in _snapshots)
        {
            if (snapshot.LoopActive)
                active++;
            // Dropped batches and history counts include snapshots that have no frame yet.
            // Program, monitor and source lines come only from snapshots with a frame.
            dropped += snapshot.DroppedBatches;
            history += snapshot.History.Count;
            AudioDiagnosticsFrame? frame = snapshot.Latest;
            if (frame is null)
                continue;

            AudioProgramDiagnostics program = frame.Program;
            programLines.Add(Format(
                "AudioDiagnostics_ProgramValues",
                snapshot.DriverId,
                program.ClippedSamples,
                program.NonFiniteSamples,
                program.SourceReadDiscontinuities,
                program.Placement.DroppedStaleFrames,
                program.SourceTimingRestarts,
                program.Placement.ProgramBufferingFrames * 1000.0 / 48000.0));
            AudioMonitorDiagnostics monitor = frame.Monitor;
            monitorLines.Add(monitor.Statistics is { } statistics
                ? Format(
                    "AudioDiagnostics_MonitorValues",
                    snapshot.DriverId,
                    statistics.DroppedSamples,
                    statistics.UnderrunSamples,
                    statistics.Splices,
                    monitor.WriteFailures)
                : Format("AudioDiagnostics_MonitorUnavailable", snapshot.DriverId));

            foreach (AudioSourceDiagnostics source in frame.Sources)
                rows.Add(CreateRow(snapshot, source));
        }

        Sources = rows.AsReadOnly();
        ProgramText = string.Join(Environment.NewLine, programLines);
        MonitorText = string.Join(Environment.NewLine, monitorLines);
        StatusText = Format("AudioDiagnostics_Status", active, _snapshots.Count);
        HistoryText = Format("AudioDiagnostics_HistoryValues", history, dropped);
        UpdateTargetDifference();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    /// <summary>
    /// Builds display text without mutable frame references. The connected refresh path remains
    /// UI/main-thread-only; a future driver must keep the same obligation.
    /// </summary>
    internal static AudioDiagnosticSourceRow CreateRow(AudioDiagnosticsSnapshot snapshot, AudioSourceDiagnostics source)
    {
        // The capture and packet times are in nanoseconds, and dividing by 1_000_000 gives
        // milliseconds. A packet observed after the capture instant would give a negative age, so
        // the age is clamped to 0. If no packet was ever observed, the age is null, which forces
        // the row to count as stale.
        double? age = source.LastPacketObservedAtNs is { } observed
            ? Math.Max(0, (snapshot.CapturedAtNs - observed) / 1_000_000.0)
            : null;
        // A row is stale when the loop has stopped, when the latest frame belongs to an earlier
        // loop generation, when no packet was seen, or when the packet is more than 500 ms old.
        // For example, a gap of 750_000_000 ns gives 750 ms, which is stale.
        bool stale = !snapshot.LoopActive ||
            snapshot.Latest?.LoopGeneration != snapshot.LoopGeneration ||
            age is null ||
            age.Value > 500;
        string timing = source.PacketTiming?.Authority switch
        {
            AudioTimestampAuthority.HardwareClock => Get("AudioDiagnostics_HardwareClock"),
            AudioTimestampAuthority.MatchedClock => Get("AudioDiagnostics_MatchedClock"),
            AudioTimestampAuthority.MediaClock => Get("AudioDiagnostics_MediaClock"),
            AudioTimestampAuthority.ObserverClock => Get("AudioDiagnostics_ObserverClock"),
            _ => Get("AudioDiagnostics_NoClock"),
        };
        // Timing counts as actual only if it is available, fresh, active and placed in Actual
        // mode. Every other row is flagged as a warning.
        bool actual = source.PacketTiming?.Status == AudioTimingStatus.Available &&
            !stale &&
            source.IsActive &&
            source.PlacementMode == AudioDiagnosticPlacementMode.Actual;
        // A ppm correction is shown only when the row is actual and the source uses a matched
        // clock. A NaN or infinite servo value shows a dash instead.
        string correction = actual &&
            source.PacketTiming?.Authority == AudioTimestampAuthority.MatchedClock &&
            source.ServoCorrectionPpm is { } correctionPpm && double.IsFinite(correctionPpm)
                ? correctionPpm.ToString("+0.000;-0.000;0.000", CultureInfo.CurrentCulture)
                : "—";
        // The order of these checks matters. Staleness wins over every other state, so an inactive
        // or rejected source that is also stale still reads as stale or no-clock.
        string detail;
        if (stale)
            detail = Get(source.PacketTiming is null ? "AudioDiagnostics_NoClock" : "AudioDiagnostics_Stale");
        else if (!source.IsActive)
            detail = Get("AudioDiagnostics_Inactive");
        else if (source.PlacementMode == AudioDiagnosticPlacementMode.RejectedStaleTiming)
            detail = Get("AudioDiagnostics_RejectedClock");
        else if (source.PlacementMode == AudioDiagnosticPlacementMode.NoClock)
            detail = Get("AudioDiagnostics_NoClock");
        else
            detail = source.FallbackReason switch
            {
                AudioTimingFallbackReason.Current => Get("AudioDiagnostics_Current"),
                AudioTimingFallbackReason.CaptureUnavailable => Get("AudioDiagnostics_CaptureUnavailable"),
                AudioTimingFallbackReason.Overflow => Get("AudioDiagnostics_Overflow"),
                AudioTimingFallbackReason.Flushed => Get("AudioDiagnostics_Flushed"),
                AudioTimingFallbackReason.AuthorityChanged => Get("AudioDiagnostics_AuthorityChanged"),
                AudioTimingFallbackReason.NoClock or AudioTimingFallbackReason.Starting => Get("AudioDiagnostics_NoClock"),
                _ => Get("AudioDiagnostics_RejectedClock"),
            };
        return new AudioDiagnosticSourceRow(
            string.IsNullOrWhiteSpace(source.Name) ? Get("AudioDiagnostics_UnnamedSource") : source.Name,
            Format("AudioDiagnostics_SourceIdentity", snapshot.DriverId, source.SourceId ?? source.SceneItemId.ToString(CultureInfo.InvariantCulture)),
            source.PacketTiming?.Generation.ToString(CultureInfo.CurrentCulture) ?? "—",
            timing,
            age?.ToString("F0", CultureInfo.CurrentCulture) ?? "—",
            correction,
            source.PendingFrames.ToString(CultureInfo.CurrentCulture),
            detail,
            stale || !actual);
    }

    private void UpdateTargetDifference()
    {
        // Uses the same 500 ms freshness window as the source rows, since 500_000_000 ns is 500
        // ms. Only the first qualifying snapshot supplies loudness; any later snapshots are
        // ignored.
        AudioDiagnosticsSnapshot? fresh = _snapshots.FirstOrDefault(static snapshot => snapshot.LoopActive &&
            snapshot.Latest is { } frame &&
            frame.LoopGeneration == snapshot.LoopGeneration &&
            snapshot.CapturedAtNs - frame.CapturedAtNs <= 500_000_000);
        // A missing snapshot or frame falls back to negative infinity. That value, like NaN or an
        // infinite measurement, fails the IsFinite check and shows the no-loudness label instead
        // of a number.
        var loudness = fresh?.Latest?.Loudness.IntegratedLufs ?? double.NegativeInfinity;
        TargetDifferenceText = double.IsFinite(loudness)
            ? Format("AudioDiagnostics_TargetDifference", loudness - Mixer.TargetLoudnessLufs)
            : Get("AudioDiagnostics_NoLoudness");
    }

    private void OnMixerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to the target needs handling here. The displayed difference depends on the
        // mixer target and on no other mixer property.
        if (e.PropertyName != nameof(AudioMixerViewModel.TargetLoudnessLufs))
            return;
        UpdateTargetDifference();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetDifferenceText)));
    }

    /// <summary>
    /// Serializes immutable snapshots captured before the first asynchronous continuation.
    /// Later playback changes cannot alter the exported values. The destination remains caller-owned and
    /// must be seekable.
    /// </summary>
    /// <param name="destination">Seekable writable destination retained by the caller.</param>
    /// <param name="cancellationToken">Cancellation before export begins.</param>
    public async Task ExportAsync(Stream destination, CancellationToken cancellationToken = default)
    {
        // Only one export may run at a time. A second call throws instead of queueing. CanExport
        // also reports false while an export is running.
        if (_exporting)
            throw new InvalidOperationException("An audio diagnostics export is already running.");
        _exporting = true;
        // Clears any previous failure when a new export starts. Errors are recorded only through
        // ReportError.
        _error = string.Empty;
        // A null property name tells bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        // Takes a local reference to the snapshots before the first await. A timer refresh during
        // the write replaces _snapshots but cannot change what gets exported.
        IReadOnlyList<AudioDiagnosticsSnapshot> snapshots = _snapshots;
        try
        {
            await AudioDiagnosticsExport.WriteAsync(destination, snapshots, cancellationToken);
        }
        finally
        {
            // This runs even when the write fails or is cancelled. Without it, CanExport would
            // stay false permanently.
            _exporting = false;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanExport)));
        }
    }

    /// <summary>Records an export or tap failure for the caller's assistive status surface.</summary>
    public void ReportError(Exception error)
    {
        DiagnosticsLogger.Error("AudioDiagnostics", $"Export failed: {error}");
        // The full exception, including its stack, goes to the log. Only the localized message is
        // shown to the user.
        _error = Format("AudioDiagnostics_ExportFailed", error.Message);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Error)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasError)));
    }

    private static string Get(string key) => LocalizationManager.Instance.Get(key);
    private static string Format(string key, params object[] values) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), values);

    /// <summary>Stops the refresh timer and cultural-change subscription.</summary>
    public void Dispose()
    {
        // Dispose can be called more than once. Later calls do nothing, so the event handlers are
        // not detached twice.
        if (_disposed)
            return;
        _disposed = true;
        _timer?.Stop();
        Mixer.PropertyChanged -= OnMixerChanged;
        LocalizationManager.Instance.CultureChanged -= Refresh;
    }
}
