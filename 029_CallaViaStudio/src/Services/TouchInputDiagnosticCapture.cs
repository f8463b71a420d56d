using System.Text.Json;

namespace CallaVia.Studio.Services;

/// <summary>
/// Collects touch and pointer diagnostic events between Start and StopAsync and saves them in the
/// logs folder, one JSON line per event. A capture keeps at most MaxEvents events; later ones are
/// dropped and the capture is reported as truncated.
/// </summary>
internal static class TouchInputDiagnosticCapture
{
    private const int MaxEvents = 100_000;
    private static readonly object Gate = new();
    private static List<(DateTimeOffset At, TouchInputDiagnosticEvent Event)> _events = [];
    private static bool _truncated;
    private static volatile bool _isCapturing;

    internal static bool IsCapturing => _isCapturing;

    internal static string? LastCapturePath { get; private set; }

    internal static event EventHandler<TouchInputDiagnosticCaptureCompletedEventArgs>? CaptureCompleted;

    internal static void Start()
    {
        lock (Gate)
        {
            _events = [];
            _truncated = false;
            _isCapturing = true;
        }
    }

    internal static void Record(TouchInputDiagnosticEvent diagnosticEvent)
    {
        if (!_isCapturing)
            return;
        lock (Gate)
        {
            if (!_isCapturing)
                return;
            if (_events.Count >= MaxEvents)
            {
                _truncated = true;
                return;
            }
            _events.Add((DateTimeOffset.Now, diagnosticEvent));
        }
    }

    /// <summary>
    /// Ends the capture and writes the file; a stop without a running capture does nothing.
    /// </summary>
    internal static async Task StopAsync()
    {
        List<(DateTimeOffset At, TouchInputDiagnosticEvent Event)> events;
        bool truncated;
        lock (Gate)
        {
            if (!_isCapturing)
                return;
            _isCapturing = false;
            events = _events;
            truncated = _truncated;
            _events = [];
        }
        Directory.CreateDirectory(StudioDataPaths.LogsDirectory);
        var path = Path.Combine(StudioDataPaths.LogsDirectory,
            $"touch-input-{DateTime.Now:yyyyMMdd-HHmmss}.jsonl");
        await using (var writer = new StreamWriter(path))
        {
            foreach (var (at, diagnosticEvent) in events)
                await writer.WriteLineAsync(JsonSerializer.Serialize(new { At = at, Event = diagnosticEvent }));
        }
        LastCapturePath = path;
        CaptureCompleted?.Invoke(null, new TouchInputDiagnosticCaptureCompletedEventArgs(path, events.Count, truncated));
    }
}
