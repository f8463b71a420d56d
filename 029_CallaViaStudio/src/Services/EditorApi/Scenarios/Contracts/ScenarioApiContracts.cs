/*
 * Holds the scenario API contract: a version string, size limits, and enums for generation mode,
 * history role, progress phase, error code and validation error code. Every enum names its own
 * JSON converter and sets explicit numeric values, so reordering the members does not change their
 * integers.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace CallaVia.Studio.Services.EditorApi.Scenarios.Contracts;

internal static class ScenarioApiContract
{
    internal const string Version = "1.0";
    /// <summary>
    /// These limits count characters, while the SSE limits below count bytes.
    /// </summary>
    internal const int TitleMaxChars = 500;
    internal const int AssistantMessageMaxChars = 8000;
    internal const int ScenarioTextMaxChars = 60000;
    internal const int SelectionTextMaxChars = 20000;
    internal const int ErrorMessageMaxChars = 1000;
    /// <summary>
    /// 524288 bytes is 512 KiB for one line and 1048576 bytes is 1 MiB for a whole stream, so a
    /// single line may take half the stream budget.
    /// </summary>
    internal const int MaximumSseLineBytes = 524288;
    internal const int MaximumSseStreamBytes = 1048576;
    internal const int MaximumSseApplicationFrames = 6;
}

[JsonConverter(typeof(ScenarioGenerationModeJsonConverter))]
internal enum ScenarioGenerationMode
{
    Chat = 0,
    GenerateFull = 1,
    RewriteFull = 2,
    RewriteSelection = 3,
}

[JsonConverter(typeof(ScenarioHistoryRoleJsonConverter))]
internal enum ScenarioHistoryRole
{
    User = 0,
    Assistant = 1,
}

[JsonConverter(typeof(ScenarioProgressPhaseJsonConverter))]
internal enum ScenarioProgressPhase
{
    Accepted = 0,
    PreparingContext = 1,
    Generating = 2,
    Validating = 3,
    Retrying = 4,
}

[JsonConverter(typeof(ScenarioErrorCodeJsonConverter))]
internal enum ScenarioErrorCode
{
    ModelOutputInvalid = 0,
    ProviderRateLimited = 1,
    ProviderUnavailable = 2,
    ProviderTimeout = 3,
    InternalError = 4,
}

[JsonConverter(typeof(ScenarioValidationErrorCodeJsonConverter))]
internal enum ScenarioValidationErrorCode
{
    Required = 0,
    Forbidden = 1,
    MaxLength = 2,
    MaxItems = 3,
    InvalidRange = 4,
    AggregateLimit = 5,
    UnsupportedAttachmentType = 6,
    UnsupportedContractVersion = 7,
    InvalidSelection = 8,
    InvalidChecksum = 9,
}
