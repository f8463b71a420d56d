namespace CallaVia.Studio.ViewModels.Dubbing;

using System.Globalization;
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Services.Dubbing;    // DubOverflowEstimator

/// <summary>One editable cue in the Dubbing panel's side-by-side transcript — a timecode range plus
/// single-line text. ASR reliably hallucinates (Whisper's made-up subtitle credit lines, sherpa's wrong-script
/// output from the near-chance RU+EN model), so the transcript must be correctable before
/// Translate | Synthesize even runs.</summary>
public sealed class DubCueViewModel : BaseViewModel
{
    private string _text;

    /// <summary>
    /// Start and end are copied once and never change, so the timecode and slot duration are fixed
    /// for this cue's lifetime.
    /// </summary>
    public DubCueViewModel(SubtitleSegment segment)
    {
        StartNs = segment.StartNs;
        EndNs = segment.EndNs;
        // A null segment text becomes empty, so Text, the overflow estimate and ToSegment never
        // see null from construction.
        _text = segment.Text ?? string.Empty;
    }

    public long StartNs { get; }
    public long EndNs { get; }

    /// <summary>"mm:ss.mmm → mm:ss.mmm" (invariant) — the cue's span, for the transcript grid's Time column.</summary>
    public string TimecodeText => $"{Format(StartNs)} → {Format(EndNs)}";
    public string Text
    {
        get => _text;
        set
        {
            // Raise IsOverflowRisk too: the estimate is driven by this same text.
            if (SetProperty(ref _text, value))
                OnPropertyChanged(nameof(IsOverflowRisk));
        }
    }

    /// <summary>True when this dub's rendered text would run long for its on-screen slot before TTS even runs
    /// — judged by <see cref="DubOverflowEstimator"/> against this cue's slot duration at a steady-state
    /// speech rate. ~15 canonical-chars/s is a typical natural-speech average.</summary>
    public bool IsOverflowRisk =>
        DubOverflowEstimator.IsLikelyOverflow(Text, EndNs - StartNs, charsPerSecond: BaseCharsPerSecond);

    /// <summary>The typical natural-speech average <see cref="IsOverflowRisk"/> compares against.</summary>
    private const double BaseCharsPerSecond = 15;

    /// <summary>Back to the persisted drafts shape — the persist boundary only ever sees this exact type.</summary>
    public SubtitleSegment ToSegment() => new(Text ?? string.Empty, StartNs, EndNs);

    /// <summary>
    /// Format truncates toward zero and never rolls minutes into hours, so a span past 99 minutes
    /// prints three or more minute digits. Worked number: 3,723,456,000,000 ns is 3,723,456 ms,
    /// which reads "62:03.456".
    /// </summary>
    private static string Format(long ns)
    {
        // Dividing by a double keeps the sub-millisecond fraction until each cast below drops it.
        var totalMs = ns / 1_000_000.0;
        var minutes = (int)(totalMs / 60_000);
        var seconds = (int)(totalMs / 1_000) % 60;
        var milliseconds = (int)(totalMs % 1_000);
        return string.Format(CultureInfo.InvariantCulture, "{0:D2}:{1:D2}.{2:D3}", minutes, seconds, milliseconds);
    }
}
