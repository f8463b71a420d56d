/*
 * Defines the exception type that carries a diagnostic code, and the launch description for the
 * crash helper. ForCurrentProcess takes the executable path of the running process. It adds the
 * entry assembly path only when the host is dotnet, because that host needs the managed assembly
 * passed to it.
 */
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace CallaVia.Studio.CrashRecovery.Windows;

public sealed class WindowsNativeCrashHandlerException : Exception
{
    internal WindowsNativeCrashHandlerException(
        string diagnosticCode,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        DiagnosticCode = diagnosticCode;
    }

    public string DiagnosticCode { get; }
}

public sealed record NativeCrashHelperLaunch(
    string ExecutablePath,
    string? ManagedAssemblyPath)
{
    /// <summary>
    /// For example, a process path ending in dotnet.exe (matched without case) yields the entry
    /// assembly's Location. Any other host yields null.
    /// </summary>
    public static NativeCrashHelperLaunch ForCurrentProcess(Assembly entryAssembly)
    {
        ArgumentNullException.ThrowIfNull(entryAssembly);
        string? processPath = Environment.ProcessPath;
        if (processPath is null)
        {
            throw new WindowsNativeCrashHandlerException(
                "native_crash_helper_host_unavailable",
                "Environment.ProcessPath is unavailable.");
        }

        bool isFrameworkDependentHost = string.Equals(
            Path.GetFileNameWithoutExtension(processPath),
            "dotnet",
            StringComparison.OrdinalIgnoreCase);
        string? managedAssemblyPath = isFrameworkDependentHost
            ? entryAssembly.Location
            : null;
        // Location can be an empty string, and this condition rejects that case under the dotnet
        // host.
        if (managedAssemblyPath is not null &&
            string.IsNullOrWhiteSpace(managedAssemblyPath))
        {
            throw new WindowsNativeCrashHandlerException(
                "native_crash_helper_assembly_unavailable",
                "The framework-dependent entry assembly path is unavailable.");
        }

        return new NativeCrashHelperLaunch(processPath, managedAssemblyPath);
    }
}
