/*
 * Small view models for the scenario UI that wrap chat history messages, scenario ideas and
 * attachment material candidates, plus a fingerprint that compares text selections by value. Each
 * constructor throws on a null argument.
 */
using CallaVia.Studio.Services.EditorApi.Scenarios.Contracts;
using CallaVia.Studio.Services.Mini.Scenarios.Desktop;

namespace CallaVia.Studio.ViewModels.Mini.Scenarios;

internal sealed class ScenarioChatMessageViewModel
{
    internal ScenarioChatMessageViewModel(ScenarioHistoryRole role, string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        Role = role;
        Content = content;
    }

    public ScenarioHistoryRole Role { get; }
    public string Content { get; }
    /// <summary>
    /// True only for the User role, and every other role counts as not from the user.
    /// </summary>
    public bool IsUser => Role == ScenarioHistoryRole.User;
}

internal sealed class ScenarioIdeaViewModel
{
    internal ScenarioIdeaViewModel(ScenarioIdea idea)
    {
        ArgumentNullException.ThrowIfNull(idea);
        // Title and summary are copied once, so later changes to the idea are not reflected here.
        Title = idea.Title;
        Summary = idea.Summary;
    }

    public string Title { get; }
    public string Summary { get; }
}

internal sealed class ScenarioMaterialViewModel
{
    internal ScenarioMaterialViewModel(MiniScenarioAttachmentMaterialCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        Candidate = candidate;
    }

    /// <summary>
    /// The other properties read through to this candidate every time instead of copying its
    /// values.
    /// </summary>
    internal MiniScenarioAttachmentMaterialCandidate Candidate { get; }
    public string DisplayName => Candidate.DisplayName;
    public long SizeBytes => Candidate.SizeBytes;
    public bool IsTruncated => Candidate.Truncated;
}

internal sealed class ScenarioSelectionFingerprint : IEquatable<ScenarioSelectionFingerprint>
{
    internal ScenarioSelectionFingerprint(int start, int length, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        Start = start;
        Length = length;
        Text = text;
    }

    internal int Start { get; }
    internal int Length { get; }
    internal string Text { get; }

    /// <summary>
    /// Two fingerprints are equal only when start, length and text all match, and the text is
    /// compared ordinally, so case and culture differences count.
    /// </summary>
    public bool Equals(ScenarioSelectionFingerprint? other)
        => other is not null
           && Start == other.Start
           && Length == other.Length
           && StringComparer.Ordinal.Equals(Text, other.Text);

    public override bool Equals(object? obj)
        => obj is ScenarioSelectionFingerprint other && Equals(other);

    /// <summary>
    /// The hash uses the same ordinal comparer as Equals, so equal fingerprints always hash the
    /// same.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(Start, Length, StringComparer.Ordinal.GetHashCode(Text));
}
