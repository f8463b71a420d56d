using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CallaVia.Studio.Domain.Subtitles;

namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>
/// Collects recognised segments, from any thread, and writes them as SubRip: one cue per segment
/// with text, numbered from 1 in arrival order, its times shifted by <see cref="OffsetNs"/> when
/// written and clamped at zero.
/// </summary>
public sealed class SrtAccumulator
{
    private readonly Lock _gate = new();
    private readonly List<SubtitleSegment> _segments = [];
    private long _offsetNs;

    /// <summary>Added to every start and end when the SRT is written, so a later change moves every cue.</summary>
    public long OffsetNs
    {
        get => Interlocked.Read(ref _offsetNs);
        set => Interlocked.Exchange(ref _offsetNs, value);
    }

    /// <summary>Segments whose text is empty or blank make no cue.</summary>
    public void Append(ref readonly SubtitleSegment segment)
    {
        if (string.IsNullOrWhiteSpace(segment.Text)) return;
        using var _ = _gate.EnterScope();
        _segments.Add(segment);
    }

    public string ToSrtString()
    {
        SubtitleSegment[] segments;
        using (_gate.EnterScope()) segments = _segments.ToArray();
        var offset = OffsetNs;
        var srt = new StringBuilder(segments.Length * 64);
        for (var i = 0; i < segments.Length; i++)
        {
            var start = Math.Max(0, segments[i].StartNs + offset);
            var end = Math.Max(start, segments[i].EndNs + offset);
            // Line breaks inside the text stay, but never as an empty line, which would end the cue.
            var text = Regex.Replace(segments[i].Text.Trim(), @"\s*[\r\n]+\s*", "\n");
            srt.Append((i + 1).ToString(CultureInfo.InvariantCulture)).Append('\n')
                .Append(Timecode(start)).Append(" --> ").Append(Timecode(end)).Append('\n')
                .Append(text).Append("\n\n");
        }
        return srt.ToString();
    }

    /// <summary>hh:mm:ss,mmm with milliseconds truncated, as SubRip writes them.</summary>
    private static string Timecode(long ns)
    {
        var ms = ns / 1_000_000;
        return string.Create(CultureInfo.InvariantCulture,
            $"{ms / 3_600_000:00}:{ms / 60_000 % 60:00}:{ms / 1_000 % 60:00},{ms % 1_000:000}");
    }
}
