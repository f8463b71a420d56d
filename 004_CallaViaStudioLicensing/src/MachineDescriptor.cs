using System.Runtime.InteropServices;

namespace CallaVia.Studio.Licensing;

/// <summary>
/// Non-sensitive machine information assembled for administrative diagnostics.
/// The machine identifier itself is opaque; raw hardware identifiers stay local.
/// </summary>
/// <param name="Fingerprint">Stable hashed machine identifier.</param>
/// <param name="Hostname">Local operating-system hostname.</param>
/// <param name="Platform">Operating-system platform name and architecture.</param>
/// <param name="Cores">Logical processor count visible to the process.</param>
public sealed record MachineDescriptor(
    string Fingerprint,
    string Hostname,
    string Platform,
    int Cores)
{
    /// <summary>Creates the descriptor from a machine fingerprint and local runtime information.</summary>
    /// <param name="fingerprint">Fingerprint used as the stable machine identifier.</param>
    public static MachineDescriptor Create(MachineFingerprint fingerprint)
    {
        // Platform is lowercased after joining, so an architecture such as X64 yields
        // "windows/x64". Hostname and core count are read at call time and may differ between
        // runs.
        return new MachineDescriptor(
            fingerprint.Hex,
            Environment.MachineName,
            $"{GetPlatformName()}/{RuntimeInformation.OSArchitecture}".ToLowerInvariant(),
            Environment.ProcessorCount);
    }

    /// <summary>
    /// Maps the runtime operating-system family to the stable binding platform name.
    /// </summary>
    private static string GetPlatformName()
    {
        // Windows is checked first.
        if (OperatingSystem.IsWindows()) return "windows";
        if (OperatingSystem.IsMacOS()) return "macos";
        // Every OS that is neither Windows nor macOS, including FreeBSD, reports "linux" here, so
        // the binding platform never carries any other value.
        return "linux";
    }
}
