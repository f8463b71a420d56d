/*
 * Defines the shapes the cloud sync client reads back from the server: a capability handshake, an
 * operation receipt and a problem report, plus two exceptions. Capabilities are judged supported
 * only by exact match against the ProjectSyncCloudProtocol constants. A problem reaches callers
 * wrapped in ProjectSyncCloudProblemException.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>
/// AuthorityEpoch takes no part in IsSupported.
/// </summary>
internal sealed record ProjectSyncCloudCapabilities(
    string ProtocolVersion,
    string FormatVersion,
    int SecurityPolicyVersion,
    long AuthorityEpoch,
    string ContractHash,
    IReadOnlyList<string> RequiredCapabilities)
{
    /// <summary>
    /// The server speaks this client's protocol, format, policy and contract, and asks for no
    /// capability beyond the ones the client implements.
    /// </summary>
    internal bool IsSupported =>
        ProtocolVersion == ProjectSyncCloudProtocol.ProtocolVersion && FormatVersion == ProjectSyncCloudProtocol.FormatVersion
        && SecurityPolicyVersion == ProjectSyncCloudProtocol.SecurityPolicyVersion
        && string.Equals(ContractHash, ProjectSyncCloudProtocol.ContractHash, StringComparison.Ordinal)
        && RequiredCapabilities.All(ProjectSyncCloudProtocol.RequiredCapabilities.Contains);
}

/// <summary>
/// Result stays a raw, possibly absent JsonElement; this record does not fix its shape.
/// </summary>
internal sealed record ProjectSyncCloudReceipt(
    Guid OperationId,
    string Kind,
    string State,
    JsonElement? Result);

/// <summary>
/// The optional fields default to null, so a problem built from status, code and retryability alone
/// carries no version, upload offset or retry delay.
/// </summary>
internal sealed record ProjectSyncCloudProblem(
    int Status,
    string Code,
    bool Retryable,
    string? CurrentVersion = null,
    long? CurrentUploadOffset = null,
    TimeSpan? RetryAfter = null);

internal sealed class ProjectSyncCloudProblemException : Exception
{
    /// <summary>
    /// The message holds only status and code; the other fields are read through Problem.
    /// </summary>
    internal ProjectSyncCloudProblemException(ProjectSyncCloudProblem problem)
        : base($"Cloud sync request failed with {problem.Status} {problem.Code}.") => Problem = problem;

    internal ProjectSyncCloudProblem Problem { get; }
}

internal sealed class ProjectSyncCloudProtocolException : Exception
{
    internal ProjectSyncCloudProtocolException(string message)
        : base(message) { }
}
