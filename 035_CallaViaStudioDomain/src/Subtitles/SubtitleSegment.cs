/*
 * Holds one recognized text segment with its start and end times in nanoseconds and a confidence
 * score that is 1 unless given.
 */
namespace CallaVia.Studio.Domain.Subtitles;

/// <summary>One ASR segment (start, end in nanoseconds). Confidence defaults to 1.</summary>
public readonly record struct SubtitleSegment
{
    public string Text { get; init; }
    public long StartNs { get; init; }
    public long EndNs { get; init; }
    public float Confidence { get; init; }

    public SubtitleSegment(string Text, long StartNs, long EndNs, float Confidence = 1.0f)
    {
        this.Text = Text; this.StartNs = StartNs; this.EndNs = EndNs; this.Confidence = Confidence;
    }
    /// <summary>
    /// Computed on each read, so an EndNs before StartNs yields a negative duration.
    /// </summary>
    public long DurationNs => EndNs - StartNs;

    public void Deconstruct(out string Text, out long StartNs, out long EndNs, out float Confidence)
    {
        Text = this.Text; StartNs = this.StartNs; EndNs = this.EndNs; Confidence = this.Confidence;
    }
}
