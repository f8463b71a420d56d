/*
 * Checks for updates, downloads the changelog and the installer, and launches the installer from
 * the path that was returned.
 */
namespace CallaVia.Studio.Services.Update;

public interface IUpdateService {
    Version CurrentVersion { get; }
    Task<UpdateDecision> CheckAsync(CancellationToken ct = default);
    Task<string> DownloadChangelogAsync(string notesUrl, Version version, CancellationToken ct = default);
    /// <summary>
    /// Progress is optional and reports a double.
    /// </summary>
    Task<string> DownloadInstallerAsync(UpdatePlatform platform, IProgress<double>? progress = null, CancellationToken ct = default);
    bool LaunchInstaller(string installerPath);
}
