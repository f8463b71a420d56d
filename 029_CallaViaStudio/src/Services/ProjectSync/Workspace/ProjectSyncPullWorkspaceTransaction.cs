using System.Security.Cryptography;

namespace CallaVia.Studio.Services.ProjectSync.Workspace;

/// <summary>
/// File fingerprints taken around a pull: the file a pull replaces and the one it writes are
/// compared by content, so a switch that did not happen, or a file edited meanwhile, is noticed.
/// </summary>
internal static class ProjectSyncPullWorkspaceTransaction
{
    internal static async Task<ProjectSyncFileFingerprint> CaptureFingerprintAsync(string path, CancellationToken cancellationToken)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        string sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false));
        return new ProjectSyncFileFingerprint(sha256, file.Length);
    }

    /// <summary>
    /// Null when there is no file at the path.
    /// </summary>
    internal static async Task<ProjectSyncFileFingerprint?> CaptureOptionalFingerprintAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            return await CaptureFingerprintAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    internal static bool NullableFingerprintsEqual(ProjectSyncFileFingerprint? left, ProjectSyncFileFingerprint? right) =>
        left is null ? right is null : left.Equals(right);
}
