/*
 * Records holding a cloud HTTP response's status, raw body and optional retry delay, or a
 * download's byte count plus any failed response.
 */
using System.Text.Json;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

internal sealed record ProjectSyncCloudHttpResult(
    int StatusCode,
    byte[] Body,
    TimeSpan? RetryAfter = null)
{
    /// <summary>
    /// Any 2xx code counts, so 204 succeeds while 304 does not.
    /// </summary>
    internal bool IsSuccess => StatusCode is >= 200 and < 300;

    internal JsonDocument ReadJson() => ProjectSyncCloudWire.ParseDocument(Body);
}

internal sealed record ProjectSyncCloudDownloadResult(
    int StatusCode,
    long BytesWritten,
    ProjectSyncCloudHttpResult? Failure);
