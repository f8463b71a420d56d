using System;
using System.Collections.Generic;
using System.Text.Json;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

internal sealed record ProjectSyncCloudCapabilities(
    string ProtocolVersion,
    string FormatVersion,
    int SecurityPolicyVersion,
    long AuthorityEpoch,
    string ContractHash,
    IReadOnlyList<string> RequiredCapabilities);

internal sealed record ProjectSyncCloudReceipt(
    Guid OperationId,
    string Kind,
    string State,
    JsonElement? Result);

/// <summary>
/// Status, Code and Retryable are always present, while the version, upload offset and retry delay
/// are nullable because a given problem may carry none of them.
/// </summary>
internal sealed record ProjectSyncCloudProblem(
    int Status,
    string Code,
    bool Retryable,
    string? CurrentVersion,
    long? CurrentUploadOffset,
    TimeSpan? RetryAfter);

internal sealed class ProjectSyncCloudProblemException : Exception
{
    /// <summary>
    /// Carries the parsed server problem so callers can inspect its retry hints.
    /// </summary>
    internal ProjectSyncCloudProblem Problem { get; }
}

internal sealed class ProjectSyncCloudProtocolException : Exception
{
    internal ProjectSyncCloudProtocolException(string message)
        : base(message) { }
}
