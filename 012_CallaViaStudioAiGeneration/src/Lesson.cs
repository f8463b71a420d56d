#nullable enable

using System.Collections.Immutable;

namespace CallaVia.Studio.Ai.Generation;

/// <summary>
/// What the model extracts from the lesson transcript once.
/// Russian fields carry the study-material language, not the course language.
/// </summary>
public sealed record LessonAnalysis(
    string TitleRu,
    string OverviewRu,
    ImmutableArray<LessonKeyPoint> KeyPoints,
    ImmutableArray<LessonTerm> Terms,
    ImmutableArray<LessonSection> Sections,
    bool SourceTruncated = false);

/// <summary>One idea worth the learner's attention, in the order the lesson presents it.</summary>
public sealed record LessonKeyPoint(string Heading, string Detail);

/// <summary>A term as the lesson uses it.</summary>
public sealed record LessonTerm(string Term, string Definition);

/// <summary>A coarse section of the lesson, for the notes document's outline.</summary>
public sealed record LessonSection(string Title, string Summary);
