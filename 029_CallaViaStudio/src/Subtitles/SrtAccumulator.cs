using System.Globalization;
using System.Text;
using CallaVia.Studio.Domain.Subtitles;

namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>
/// Collects timed subtitle segments into an SRT document. <see cref="OffsetNs"/> moves every cue
/// onto the recording's time axis; cues that end before zero are dropped, starts clamp at zero.
/// </summary>
public sealed class SrtAccumulator
{
    private readonly Lock _lock = new();
    private readonly StringBuilder _srt = new();
    private int _count;

    public long OffsetNs { get; set; }

    public void Append(ref readonly SubtitleSegment segment)
    {
        var text = segment.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        lock (_lock) {
            var offset = OffsetNs;
            var end = segment.EndNs + offset;
            if (end <= 0) return;
            var start = Math.Max(0, segment.StartNs + offset);
            if (end < start) end = start;
            _srt.Append(++_count).Append('\n')
                .Append(FormatTime(start)).Append(" --> ").Append(FormatTime(end)).Append('\n')
                .Append(text).Append("\n\n");
        }
    }

    public string ToSrtString()
    {
        lock (_lock) return _srt.ToString();
    }

    private static string FormatTime(long ns)
    {
        var ms = ns / 1_000_000;
        return string.Create(CultureInfo.InvariantCulture,
            $"{ms / 3_600_000:00}:{ms / 60_000 % 60:00}:{ms / 1000 % 60:00},{ms % 1000:000}");
    }
}
