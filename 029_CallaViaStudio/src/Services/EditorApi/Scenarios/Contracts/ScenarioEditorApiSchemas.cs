/*
 * Defines the JSON shapes exchanged with the scenario editor API. A generation request carries the
 * user's message, the current scenario text, a selected span, prior chat history and attachments.
 * The response carries a list of ideas, each with a title and summary. Every record rejects
 * unknown JSON properties when read, fixes its property order when written, and marks each
 * property required, so a missing or extra field fails deserialization rather than being dropped
 * or defaulted.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.EditorApi.Scenarios.Contracts
{
    /// <summary>
    /// Disallow makes System.Text.Json throw a JsonException when the incoming object has a
    /// property with no matching member in this record.
    /// </summary>
    [System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    internal sealed record ScenarioIdea : System.IEquatable<ScenarioIdea>
    {
        [System.Text.Json.Serialization.JsonPropertyOrder(0)]
        public required string Title { get; init; }

        [System.Text.Json.Serialization.JsonPropertyOrder(1)]
        public required string Summary { get; init; }
    }

    [System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    internal sealed record GenerateScenarioIdeasResponse : System.IEquatable<GenerateScenarioIdeasResponse>
    {
        [System.Text.Json.Serialization.JsonPropertyOrder(0)]
        public required string ContractVersion { get; init; }

        [System.Text.Json.Serialization.JsonPropertyOrder(1)]
        public required System.Guid RequestId { get; init; }

        /// <summary>
        /// Record equality compares this list by reference, so two responses holding equal ideas in
        /// separate list instances are not equal.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyOrder(2)]
        public required System.Collections.Generic.IReadOnlyList<ScenarioIdea> Ideas { get; init; }
    }

    [System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    internal sealed record ScenarioSnapshotBody : System.IEquatable<ScenarioSnapshotBody>
    {
        [System.Text.Json.Serialization.JsonPropertyOrder(0)]
        public required string Title { get; init; }

        [System.Text.Json.Serialization.JsonPropertyOrder(1)]
        public required string Text { get; init; }
    }

    [System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    internal sealed record ScenarioSelectionBody : System.IEquatable<ScenarioSelectionBody>
    {
        /// <summary>
        /// Start and Length give the span as an offset and a count. A selection beginning at offset
        /// 10 and covering 5 characters is sent as 10 and 5, with Text holding those characters.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyOrder(0)]
        public required int Start { get; init; }

        [System.Text.Json.Serialization.JsonPropertyOrder(1)]
        public required int Length { get; init; }

        [System.Text.Json.Serialization.JsonPropertyOrder(2)]
        public required string Text { get; init; }
    }

    [System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    internal sealed record ScenarioHistoryMessageBody : System.IEquatable<ScenarioHistoryMessageBody>
    {
        [System.Text.Json.Serialization.JsonPropertyOrder(0)]
        public required ScenarioHistoryRole Role { get; init; }

        [System.Text.Json.Serialization.JsonPropertyOrder(1)]
        public required string Content { get; init; }
    }

    [System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    internal sealed record GenerateScenarioBody : System.IEquatable<GenerateScenarioBody>
    {
        /// <summary>
        /// ContractVersion and RequestId lead the payload at order 0 and 1, the same positions they
        /// hold in GenerateScenarioIdeasResponse.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyOrder(0)]
        public required string ContractVersion { get; init; }

        [System.Text.Json.Serialization.JsonPropertyOrder(1)]
        public required System.Guid RequestId { get; init; }

        [System.Text.Json.Serialization.JsonPropertyOrder(2)]
        public required System.Guid OrganizationId { get; init; }

        [System.Text.Json.Serialization.JsonPropertyOrder(3)]
        public required ScenarioGenerationMode Mode { get; init; }

        [System.Text.Json.Serialization.JsonPropertyOrder(4)]
        public required string Message { get; init; }

        [System.Text.Json.Serialization.JsonPropertyOrder(5)]
        public required string Language { get; init; }

        [System.Text.Json.Serialization.JsonPropertyOrder(6)]
        public required ScenarioSnapshotBody Scenario { get; init; }

        /// <summary>
        /// Selection is required, so the JSON must contain a selection property even when nothing
        /// is selected.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyOrder(7)]
        public required ScenarioSelectionBody Selection { get; init; }

        /// <summary>
        /// History and Attachments are also required, so an empty conversation or a request with no
        /// attachments must send an empty array rather than omit the property.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyOrder(8)]
        public required System.Collections.Generic.IReadOnlyList<ScenarioHistoryMessageBody> History { get; init; }

        [System.Text.Json.Serialization.JsonPropertyOrder(9)]
        public required System.Collections.Generic.IReadOnlyList<ScenarioAttachmentBody> Attachments { get; init; }
    }
}
