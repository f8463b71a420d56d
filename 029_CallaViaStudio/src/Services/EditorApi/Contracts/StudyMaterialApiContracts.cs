/*
 * JSON contracts for generating study material from a lesson analysis: the request nests the
 * analysis with an organization id and two enum options, and the response returns Markdown.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.EditorApi.Contracts;

/// <summary>
/// A null naming policy keeps enum member names as written, and integer values are rejected, so
/// only names deserialize.
/// </summary>
public sealed class StudyMaterialApiTypeJsonConverter() : JsonStringEnumConverter<StudyMaterialApiType>(namingPolicy: null, allowIntegerValues: false);

public sealed class StudyMaterialApiDetailJsonConverter() : JsonStringEnumConverter<StudyMaterialApiDetail>(namingPolicy: null, allowIntegerValues: false);

/// <summary>
/// Disallow makes deserialization throw on any JSON property without a matching member, here and in
/// both records below.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record StudyMaterialsAnalysisContract(
    string TitleRu,
    string OverviewRu,
    IReadOnlyList<LessonKeyPointContract> KeyPoints,
    IReadOnlyList<LessonTermContract> Terms,
    IReadOnlyList<LessonSectionContract> Sections,
    bool SourceTruncated);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record GenerateStudyMaterialRequest(
    Guid OrganizationId,
    StudyMaterialsAnalysisContract Analysis,
    StudyMaterialApiType Type,
    StudyMaterialApiDetail Detail);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record GenerateStudyMaterialResponse(
    StudyMaterialApiType Type,
    string TitleRu,
    string Markdown,
    bool UsedFallback);
