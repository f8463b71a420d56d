/*
 * Request and response shapes for text improvement; deserializing either record fails if the JSON
 * has a property it does not declare.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.EditorApi.Contracts;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ImproveTextRequest(Guid OrganizationId, IReadOnlyList<string> Segments, string Mode, string ContextText);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ImproveTextResponse(IReadOnlyList<string> Segments);
