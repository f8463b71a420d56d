using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CallaVia.Studio.Effects.Maxine.Interop;

namespace CallaVia.Studio.Effects.Maxine.Runtime;

/// <summary>
/// Process-wide host for the Maxine native runtime: resolves the installed NVIDIA
/// Video Effects SDK, registers its DLL directory, and provides one-time validation
/// that the SDK is present. Idempotent and does NOT create any SDK object.
/// </summary>
public static class MaxineRuntime
{
    // Fixed path of the SDK's own Windows installer.
    public static readonly string DefaultInstallPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "NVIDIA Corporation", "NVIDIA Video Effects");

    /// <summary>
    /// Guards every field below; EnsureConfigured and Reprobe change them only under it.
    /// </summary>
    private static readonly object _lock = new();

    // DLLs the runtime cannot load without. Model payloads are intentionally NOT part of this.
    private static readonly string[] RequiredRuntimeFiles =
    [
        "NVVideoEffects.dll",
        "NVCVImage.dll",
    ];

    // LOAD_LIBRARY_SEARCH_DEFAULT_DIRS
    private const uint LoadLibrarySearchDefaultDirs = 0x00001000;

    private static bool _configured;
    private static bool _available;
    private static string? _installPath;
    private static string? _modelDir;
    private static uint _sdkVersion;
    private static string? _failureReason;

    public static string? InstallPath => _installPath;
    public static string? ModelDir => _modelDir;
    public static uint SdkVersion => _sdkVersion;

    public static string SdkVersionString =>
        _sdkVersion == 0
            ? "n/a"
            : $"{(_sdkVersion >> 24) & 0xFF}.{(_sdkVersion >> 16) & 0xFF}.{(_sdkVersion >> 8) & 0xFF}.{_sdkVersion & 0xFF}";

    public static bool IsAvailable => _available;
    public static string? FailureReason => _failureReason;

    /// <summary>
    /// Resolves and caches the SDK install path, adds it to the DLL search path,
    /// and verifies the SDK is present. Idempotent; returns <see cref="IsAvailable"/>.
    /// This never creates an SDK object.
    /// </summary>
    public static bool EnsureConfigured(string? installPathOverride = null)
    {
        lock (_lock)
        {
            if (_configured)
                return _available;
            // Set before any check, so a failure is also cached and later calls return false
            // without retrying until Reprobe.
            _configured = true;

            var root = installPathOverride ?? DefaultInstallPath;
            if (!Directory.Exists(root))
            {
                _failureReason = $"Maxine SDK not installed at '{root}'";
                return false;
            }
            _installPath = root;

            if (!TryValidateInstallLayout(root, out var missing))
            {
                _failureReason = missing;
                return false;
            }

            _modelDir = Path.Combine(root, "models");

            // Register the SDK directory and restrict the default search to the
            // application directory, System32 and the added directories.
            try
            {
                // SetDllDirectory covers classic loads and AddDllDirectory the default-dirs
                // search; SetDefaultDllDirectories then applies to every later load in the
                // process.
                Win32Loader.SetDllDirectory(root);
                Win32Loader.AddDllDirectory(root);
                Win32Loader.SetDefaultDllDirectories(LoadLibrarySearchDefaultDirs);
            }
            catch (Exception ex)
            {
                _failureReason = $"DLL search path registration failed: {ex.GetType().Name}: {ex.Message}";
                return false;
            }

            // Real probe: confirm NVVideoEffects.dll resolves here.
            try
            {
                // The first P/Invoke into NVVideoEffects.dll, so the library loads here and a
                // missing dependency shows up as an exception.
                var rc = NvVFXAPI.NvVFX_GetVersion(out _sdkVersion);
                if (rc != NvCVStatus.NVCV_SUCCESS)
                {
                    _failureReason = $"NvVFX_GetVersion returned {rc}";
                    return false;
                }
            }
            catch (DllNotFoundException ex)
            {
                _failureReason = $"NVVideoEffects.dll not loadable: {ex.Message}";
                return false;
            }
            catch (Exception ex)
            {
                _failureReason = $"Probe failed: {ex.GetType().Name}: {ex.Message}";
                return false;
            }

            _available = true;
            return true;
        }
    }

    // The base runtime files and the models directory must be present.
    internal static bool TryValidateInstallLayout(string root, out string failureReason)
    {
        string[] missingRuntimeFiles = [.. RequiredRuntimeFiles.Where(file => !File.Exists(Path.Combine(root, file)))];
        if (missingRuntimeFiles.Length == 0 && Directory.Exists(Path.Combine(root, "models")))
        {
            // On success the out value is never read; null is returned despite the non-null type.
            failureReason = null!;
            return true;
        }

        var missing = new List<string>(missingRuntimeFiles);
        if (!Directory.Exists(Path.Combine(root, "models")))
            missing.Add("models");
        failureReason =
            "Установка NVIDIA Video Effects повреждена или не завершена. "
            + "Отсутствуют: " + string.Join(", ", missing) + ". "
            + "Запустите восстановление NVIDIA Maxine.";
        return false;
    }

    /// <summary>
    /// Forgets the cached probe result and repeats it, so a process whose first
    /// probe failed can pick up an installation made since.
    /// </summary>
    public static bool Reprobe(string? installPathOverride = null)
    {
        // The reset and the fresh probe are separate lock scopes, so another thread may run
        // EnsureConfigured between them; the result is the same probe.
        lock (_lock)
        {
            _configured = false;
            _available = false;
            _installPath = null;
            _modelDir = null;
            _sdkVersion = 0;
            _failureReason = null;
        }
        return EnsureConfigured(installPathOverride);
    }
}
