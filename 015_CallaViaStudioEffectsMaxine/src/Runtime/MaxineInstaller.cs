/*
 * Finds the first NVIDIA GPU's architecture through NVML, picks the matching Video Effects
 * installer, downloads it into a shared cache with resume support, checks that its embedded signer
 * names NVIDIA, runs it elevated and then re-probes the runtime. InstallAsync returns at once when
 * MaxineRuntime already loads the SDK. Otherwise control passes through DownloadVerifyAndRunAsync
 * (download, signature check, launch) and ends with MaxineRuntime.Reprobe, whose result is
 * returned. Outcomes and failure reasons go to the optional progress stream, while HTTP errors and
 * signature rejections surface as exceptions. The internal overload takes the detector, client and
 * folder as parameters so they can be substituted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Effects.Maxine.Interop;

namespace CallaVia.Studio.Effects.Maxine.Runtime;

public static class MaxineInstaller
{
    /// <summary>
    /// One client is reused for the HEAD and GET of every install, with a long timeout because the
    /// installer is hundreds of megabytes.
    /// </summary>
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    private const string BaseUrl = "https://international.download.nvidia.com/Windows/broadcast/sdk/VFX/";
    private const string SdkVersion = "0.7.6";

    /// <summary>
    /// Used as the expected size when the HEAD response has no Content-Length; it is exactly 770
    /// MiB, so progress then reads "/ 770 MB".
    /// </summary>
    public const long ApproxDownloadBytes = 807_403_520;

    /// <summary>
    /// Unsupported and any unlisted value give null, which InstallerUrl and InstallAsync treat as
    /// "no installer for this GPU".
    /// </summary>
    private static string? InstallerFileName(MaxineGpuArch arch) => arch switch
    {
        MaxineGpuArch.Blackwell => $"nvidia_video_effects_sdk_installer_v{SdkVersion}_blackwell.exe",
        MaxineGpuArch.Ada => $"nvidia_video_effects_sdk_installer_v{SdkVersion}_ada.exe",
        MaxineGpuArch.Ampere => $"nvidia_video_effects_sdk_installer_v{SdkVersion}_ampere.exe",
        MaxineGpuArch.Turing => $"nvidia_video_effects_sdk_installer_v{SdkVersion}_turing.exe",
        _ => null,
    };

    /// <summary>Public installer URL for <paramref name="arch"/>, or <c>null</c> when unsupported.</summary>
    public static Uri? InstallerUrl(MaxineGpuArch arch)
    {
        var name = InstallerFileName(arch);
        // For Ada this yields BaseUrl followed by
        // nvidia_video_effects_sdk_installer_v0.7.6_ada.exe.
        return name is null ? null : new Uri(BaseUrl + name);
    }

    /// <summary>
    /// Whether this machine has an NVIDIA GPU for which a Video Effects installer
    /// build exists. Side-effect-free: NVML is only queried, nothing is copied.
    /// </summary>
    public static bool CanInstall => DetectArch() != MaxineGpuArch.Unsupported;

    /// <summary>
    /// Downloads the vendor installer for this GPU over HTTPS and runs it elevated.
    /// Returns <c>true</c> once Video Effects is both installed and loadable in this
    /// process; otherwise <c>false</c> with the outcome in the <paramref name="progress"/>
    /// stream.
    /// </summary>
    public static Task<bool> InstallAsync(
        IProgress<MaxineInstallProgress>? progress = null,
        CancellationToken ct = default) =>
        InstallAsync(DetectArch, Http, SharedDownloadsDir, progress, ct);

    /// <summary>Cache folder shared by the Video and Audio Effects installers.</summary>
    internal static string SharedDownloadsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CallaVia",
        "Shared",
        "Deps");

    internal static async Task<bool> InstallAsync(
        Func<MaxineGpuArch> detectArch,
        HttpClient http,
        string downloadsDir,
        IProgress<MaxineInstallProgress>? progress,
        CancellationToken ct)
    {
        // EnsureConfigured caches its first result, so a failed earlier probe keeps returning
        // false here until Reprobe below resets it.
        if (MaxineRuntime.EnsureConfigured())
        {
            progress?.Report(new MaxineInstallProgress(MaxineInstallPhase.Done, 1f, "Maxine уже установлен"));
            return true;
        }

        var arch = detectArch();
        var url = InstallerUrl(arch);
        var fileName = InstallerFileName(arch);
        if (url is null || fileName is null)
        {
            progress?.Report(new MaxineInstallProgress(
                MaxineInstallPhase.Unsupported, 0f, "Нет совместимого NVIDIA RTX GPU"));
            return false;
        }

        // A false result means the installer exited with a nonzero code, and Failed has already
        // been reported.
        if (!await DownloadVerifyAndRunAsync(http, url, downloadsDir, fileName, progress, ct).ConfigureAwait(false))
            return false;

        // Reprobe clears the cached probe so the freshly installed DLLs are found instead of the
        // pre-install failure being returned again.
        var verified = MaxineRuntime.Reprobe();
        progress?.Report(verified
            ? new MaxineInstallProgress(MaxineInstallPhase.Done, 1f,
                "Maxine установлен (SDK " + MaxineRuntime.SdkVersionString + ")")
            : new MaxineInstallProgress(MaxineInstallPhase.Failed, 1f,
                MaxineRuntime.FailureReason ?? "Установка не завершилась — перезапустите приложение"));
        return verified;
    }

    /// <summary>
    /// Caches the installer, checks its signer and runs it; false (with Failed reported) when the
    /// installer exits with an error.
    /// </summary>
    internal static async Task<bool> DownloadVerifyAndRunAsync(
        HttpClient http,
        Uri url,
        string downloadsDir,
        string fileName,
        IProgress<MaxineInstallProgress>? progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(downloadsDir);
        var exePath = Path.Combine(downloadsDir, fileName);

        // When the cached file already has the full size, no bytes are fetched, but the signature
        // is still checked and the installer is run again.
        await DownloadAsync(http, url, exePath, progress, ct).ConfigureAwait(false);

        progress?.Report(new MaxineInstallProgress(MaxineInstallPhase.Installing, 1f, "Проверка подписи инсталлятора…"));
        VerifyNvidiaSignature(exePath);

        progress?.Report(new MaxineInstallProgress(MaxineInstallPhase.Installing, 1f, "Запуск инсталлятора NVIDIA…"));
        // Cancelling the token only stops waiting, and the elevated installer process is not
        // terminated here.
        var exitCode = await RunInstallerAsync(exePath, ct).ConfigureAwait(false);
        if (exitCode != 0)
        {
            progress?.Report(new MaxineInstallProgress(
                MaxineInstallPhase.Failed, 1f,
                $"Инсталлятор NVIDIA завершился с кодом {exitCode}. Установка не была завершена."));
            return false;
        }
        return true;
    }

    private static async Task DownloadAsync(
        HttpClient http,
        Uri url,
        string destPath,
        IProgress<MaxineInstallProgress>? progress,
        CancellationToken ct)
    {
        // A partial file from an earlier attempt is kept so the download can resume from its
        // length.
        var existing = File.Exists(destPath) ? new FileInfo(destPath).Length : 0L;

        using var head = new HttpRequestMessage(HttpMethod.Head, url);
        using var headResp = await http.SendAsync(head, ct).ConfigureAwait(false);
        // The HEAD request only supplies the expected size, and its status code is not checked.
        var total = headResp.Content.Headers.ContentLength ?? ApproxDownloadBytes;

        // Matching sizes are taken as a complete download. For example, a 300 MiB partial file
        // instead leads to a GET with Range bytes=314572800- onward.
        if (existing == total && total > 0)
            return; // already cached from a prior install attempt
        // A file larger than the server's size cannot be resumed, so it is deleted and the
        // download restarts from zero.
        if (existing > total)
        {
            File.Delete(destPath);
            existing = 0;
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0)
            req.Headers.Range = new RangeHeaderValue(existing, null);

        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        // Appending happens only when the server answered 206. A plain 200 carries the whole file,
        // so FileMode.Create truncates the partial file and writes it from the start.
        var append = resp.StatusCode == HttpStatusCode.PartialContent && existing > 0;
        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var dst = new FileStream(destPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);

        var buf = new byte[1 << 20];
        // The counter starts at the resumed length so the fraction covers the whole file. For
        // example, resuming at 400 MiB of 770 MiB makes the first report about 0.52.
        var read = append ? existing : 0L;
        int n;
        while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            read += n;
            // Megabytes come from integer division, so 1,572,863 bytes show as 1 MB.
            progress?.Report(new MaxineInstallProgress(
                MaxineInstallPhase.Downloading,
                total > 0 ? (float)read / total : 0f,
                $"Загрузка NVIDIA Maxine… {read / 1024 / 1024} / {total / 1024 / 1024} MB"));
        }
        await dst.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Launches the installer elevated through the shell's <c>runas</c> verb
    /// (<c>UseShellExecute</c>) and waits for it.
    /// </summary>
    private static async Task<int> RunInstallerAsync(string exePath, CancellationToken ct)
    {
        // The runas verb requires UseShellExecute and makes the shell ask for elevation.
        var start = new ProcessStartInfo(exePath)
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        using var proc = Process.Start(start);
        // Process.Start can return null when no new process is started; -1 is then reported as a
        // failed exit code.
        if (proc is null)
            return -1;
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        return proc.ExitCode;
    }

    /// <summary>
    /// Refuses an installer without an embedded signing certificate or whose
    /// signer subject does not name NVIDIA. This executable runs elevated, so
    /// the HTTPS URL alone is not trusted.
    /// </summary>
    private static void VerifyNvidiaSignature(string exePath)
    {
        // Only Windows checks the signature, and DetectArch never reports a supported GPU
        // elsewhere.
        if (!OperatingSystem.IsWindows())
            return;
        string signerSubject;
        try
        {
            // CreateFromSignedFile extracts the certificate of the file's embedded signature. Any
            // failure, including a missing signature, is rethrown by the catch below as
            // InvalidOperationException.
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(exePath));
            signerSubject = signer.Subject;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Загруженный инсталлятор NVIDIA не имеет встроенной цифровой подписи — "
                + "установка отменена (возможна подмена файла).",
                ex);
        }
        // The check is a case-insensitive substring match anywhere in the signer's distinguished
        // name.
        if (signerSubject.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) < 0)
            throw new InvalidOperationException(
                "Инсталлятор подписан не NVIDIA (" + signerSubject + ") — установка отменена.");
    }

    /// <summary>
    /// Reads the first GPU's CUDA compute capability through NVML without
    /// launching any subprocess.
    /// </summary>
    public static MaxineGpuArch DetectArch()
    {
        if (!OperatingSystem.IsWindows())
            return MaxineGpuArch.Unsupported;
        try
        {
            // NVML calls return 0 on success. Any other code, or a missing nvml.dll, yields
            // Unsupported, and only the GPU at index 0 is examined.
            if (Nvml.nvmlInit_v2() != 0)
                return MaxineGpuArch.Unsupported;
            try
            {
                if (Nvml.nvmlDeviceGetHandleByIndex_v2(0, out var dev) != 0)
                    return MaxineGpuArch.Unsupported;
                if (Nvml.nvmlDeviceGetCudaComputeCapability(dev, out var major, out var minor) != 0)
                    return MaxineGpuArch.Unsupported;
                return ArchForComputeCapability(major, minor);
            }
            finally
            {
                // Runs only after nvmlInit_v2 succeeded, so each successful init is paired with
                // one shutdown.
                Nvml.nvmlShutdown();
            }
        }
        catch (DllNotFoundException)
        {
            // No NVIDIA display driver: nvml.dll is installed with it.
            return MaxineGpuArch.Unsupported;
        }
        catch (Exception)
        {
            return MaxineGpuArch.Unsupported;
        }
    }

    /// <summary>
    /// Examples: 7.5 gives Turing (any minor under major 7), 8.6 gives Ampere, 8.9 gives Ada, 12.0
    /// gives Blackwell. Majors 9 and below 7, such as 6.1, give Unsupported.
    /// </summary>
    internal static MaxineGpuArch ArchForComputeCapability(int major, int minor) => major switch
    {
        >= 10 => MaxineGpuArch.Blackwell,
        7 => MaxineGpuArch.Turing,
        8 when minor == 9 => MaxineGpuArch.Ada,
        8 => MaxineGpuArch.Ampere,
        _ => MaxineGpuArch.Unsupported,
    };

    /// <summary>
    /// P/Invoke bindings to the driver's nvml.dll; each returns an NVML status code where 0 means
    /// success.
    /// </summary>
    private static class Nvml
    {
        [DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")]
        internal static extern int nvmlInit_v2();

        [DllImport("nvml.dll", EntryPoint = "nvmlShutdown")]
        internal static extern int nvmlShutdown();

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")]
        internal static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out nint device);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetCudaComputeCapability")]
        internal static extern int nvmlDeviceGetCudaComputeCapability(nint device, out int major, out int minor);
    }

}

/// <summary>
/// Fraction runs from 0 to 1 during download, and the Done and Failed reports use 1; Message is
/// user-facing text.
/// </summary>
public readonly record struct MaxineInstallProgress(MaxineInstallPhase Phase, float Fraction, string Message);
