/*
 * Shapes for sending a transcript to analysis and for key points, terms and sections as
 * label-and-text pairs; each record rejects undeclared JSON properties when deserialized.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.EditorApi.Contracts;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AnalyzeStudyMaterialsRequest(Guid OrganizationId, string TranscriptText);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LessonKeyPointContract(string Heading, string Detail);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LessonTermContract(string Term, string Definition);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LessonSectionContract(string Title, string Summary);
