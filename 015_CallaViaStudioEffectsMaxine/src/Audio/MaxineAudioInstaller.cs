using System.Runtime.InteropServices;
using CallaVia.Studio.Effects.Maxine.Interop;
using CallaVia.Studio.Effects.Maxine.Runtime;

namespace CallaVia.Studio.Effects.Maxine.Audio;

/// <summary>
/// Checks the NVIDIA Audio Effects runtime and installs it through the same download, signer check
/// and elevated run as the Video Effects installer.
/// </summary>
public static class MaxineAudioInstaller
{
    public static readonly string DefaultInstallPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "NVIDIA Corporation", "NVIDIA Audio Effects SDK");

    private const string BaseUrl = "https://international.download.nvidia.com/Windows/broadcast/sdk/AFX/";
    private const string SdkVersion = "1.6.1";
    // LOAD_LIBRARY_SEARCH_DEFAULT_DIRS
    private const uint LoadLibrarySearchDefaultDirs = 0x00001000;

    private static readonly object _lock = new();
    private static bool _searchPathAdded;

    internal static string? InstallerFileName(MaxineGpuArch arch) => arch switch
    {
        MaxineGpuArch.Blackwell => $"nvidia_audio_effects_sdk_installer_v{SdkVersion}_blackwell.exe",
        MaxineGpuArch.Ada => $"nvidia_audio_effects_sdk_installer_v{SdkVersion}_ada.exe",
        MaxineGpuArch.Ampere => $"nvidia_audio_effects_sdk_installer_v{SdkVersion}_ampere.exe",
        MaxineGpuArch.Turing => $"nvidia_audio_effects_sdk_installer_v{SdkVersion}_turing.exe",
        _ => null,
    };

    /// <summary>
    /// Returns the install folder once NVAudioEffects.dll is present and loads; throws with the
    /// reason otherwise.
    /// </summary>
    public static string CheckInstallation()
    {
        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64)
            throw new PlatformNotSupportedException("NVIDIA Audio Effects requires Windows x64 and a supported NVIDIA GPU.");
        var root = DefaultInstallPath;
        if (!File.Exists(Path.Combine(root, "NVAudioEffects.dll")) || !Directory.Exists(Path.Combine(root, "models")))
            throw new DirectoryNotFoundException($"NVIDIA Audio Effects SDK not installed at '{root}'");

        lock (_lock)
        {
            // Added to the search path, not set as the single DLL directory, which the Video
            // Effects runtime owns.
            if (!_searchPathAdded)
            {
                Win32Loader.AddDllDirectory(root);
                Win32Loader.SetDefaultDllDirectories(LoadLibrarySearchDefaultDirs);
                _searchPathAdded = true;
            }
        }

        // The first call into NVAudioEffects.dll: a missing dependency surfaces here.
        var status = NvAFXAPI.NvAFX_GetEffectList(out var count, out _);
        if (status != NvAFXStatus.NVAFX_STATUS_SUCCESS || count <= 0)
            throw new InvalidOperationException($"NvAFX_GetEffectList returned {status}, {count} effects");
        return root;
    }

    /// <summary>
    /// Downloads and runs the vendor installer for this GPU; true once the runtime loads in this
    /// process, otherwise false with the outcome in <paramref name="progress"/>.
    /// </summary>
    public static async Task<bool> InstallAsync(
        IProgress<MaxineInstallProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (TryCheckInstallation(out _))
        {
            progress?.Report(new MaxineInstallProgress(MaxineInstallPhase.Done, 1f, "NVIDIA Audio Effects уже установлен"));
            return true;
        }

        var fileName = InstallerFileName(MaxineInstaller.DetectArch());
        if (fileName is null)
        {
            progress?.Report(new MaxineInstallProgress(
                MaxineInstallPhase.Unsupported, 0f, "Нет совместимого NVIDIA RTX GPU"));
            return false;
        }

        if (!await MaxineInstaller.DownloadVerifyAndRunAsync(MaxineInstaller.Http, new Uri(BaseUrl + fileName),
                MaxineInstaller.SharedDownloadsDir, fileName, progress, ct).ConfigureAwait(false))
            return false;

        var verified = TryCheckInstallation(out var failure);
        progress?.Report(verified
            ? new MaxineInstallProgress(MaxineInstallPhase.Done, 1f, "NVIDIA Audio Effects установлен")
            : new MaxineInstallProgress(MaxineInstallPhase.Failed, 1f, failure!));
        return verified;
    }

    private static bool TryCheckInstallation(out string? failure)
    {
        try
        {
            CheckInstallation();
            failure = null;
            return true;
        }
        catch (Exception ex)
        {
            failure = ex.Message;
            return false;
        }
    }
}
