/*
 * Reads and changes the TouchGate DWORD under HKLM, which switches system touch input. A value of
 * 0 counts as disabled, and a missing key or non-integer value counts as enabled. Changes run
 * reg.exe elevated through the runas verb and are confirmed by reading the registry again. The
 * constructor records the state seen at startup.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.Input;

internal sealed class SystemTouchGate : ISystemTouchGate
{
    private const string KeyPath = @"SOFTWARE\Microsoft\Wisp\Touch";
    private const string ValueName = "TouchGate";
    /// <summary>
    /// Win32 error 1223 is reported when the user declines the elevation prompt, and it maps to
    /// Cancelled.
    /// </summary>
    private const int ErrorCancelled = 1223;

    public SystemTouchGate() =>
        WasSystemTouchDisabledAtStartup = IsDisabled();

    public bool IsSystemTouchDisabled => IsDisabled();
    public bool WasSystemTouchDisabledAtStartup { get; }

    public static bool IsDisabled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
        return key?.GetValue(ValueName) is int value && value == 0;
    }

    public async Task<SystemTouchGateChangeResult> SetSystemTouchDisabledAsync(bool disabled)
    {
        if (!OperatingSystem.IsWindows()) return SystemTouchGateChangeResult.Failed;
        // The runas verb requires UseShellExecute to be true. /f overwrites an existing value
        // without prompting, and disabling writes 0.
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "reg.exe"),
            Arguments = string.Create(CultureInfo.InvariantCulture,
                $"add \"HKLM\\{KeyPath}\" /v {ValueName} /t REG_DWORD /d {(disabled ? 0 : 1)} /f"),
            UseShellExecute = true, Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // Other Win32Exception or InvalidOperationException failures are logged and reported as
        // Failed; any other exception propagates.
        try
        {
            using var process = Process.Start(startInfo) ??
                throw new InvalidOperationException("reg.exe did not start.");
            await process.WaitForExitAsync().ConfigureAwait(false);
            // Success requires both exit code 0 and a re-read that matches the requested state.
            if (process.ExitCode != 0 || IsDisabled() != disabled)
            {
                DiagnosticsLogger.Warn(nameof(SystemTouchGate),
                    $"TouchGate change to {(disabled ? 0 : 1)} failed: reg.exe exit code {process.ExitCode}.");
                return SystemTouchGateChangeResult.Failed;
            }
            // The log records that a restart is needed before the change takes effect.
            DiagnosticsLogger.Log(nameof(SystemTouchGate),
                $"TouchGate set to {(disabled ? 0 : 1)}; restart is required to apply it.");
            return SystemTouchGateChangeResult.Changed;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        { return SystemTouchGateChangeResult.Cancelled; }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        { DiagnosticsLogger.Error(nameof(SystemTouchGate), exception); return SystemTouchGateChangeResult.Failed; }
    }
}
