/*
 * Wraps one subtitle segment as a bindable cue. The nanosecond start and end are converted to
 * seconds, the start is preformatted as hours:minutes:seconds.milliseconds, and IsCurrent raises
 * change notification when the owning preview marks the cue active.
 */
using System;
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Takes;

public sealed class TakeSubtitleCue : BaseViewModel
{
    private bool _isCurrent;
    public string Text { get; }
    public double StartSeconds { get; }
    public double EndSeconds { get; }
    public string TimeText { get; }
    public bool IsCurrent
    {
        get => _isCurrent;
        internal set => SetProperty(ref _isCurrent, value);
    }

    internal TakeSubtitleCue(SubtitleSegment segment)
    {
        Text = segment.Text;
        StartSeconds = segment.StartNs / 1e9;
        EndSeconds = segment.EndNs / 1e9;
        TimeText = TimeSpan.FromSeconds(StartSeconds).ToString(@"hh\:mm\:ss\.fff");
    }
}
