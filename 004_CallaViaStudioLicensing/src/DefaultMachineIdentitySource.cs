/*
 * Collects named machine identifiers for licensing and returns them as ordinal-keyed dictionaries,
 * with each value stripped of all whitespace and lowercased. The stable set gathers every
 * available per-platform source: the registry, WMI and the TPM on Windows, files on Linux, and
 * ioreg on macOS. The legacy set narrows Windows to MachineGuid alone. The primary set reuses that
 * Windows legacy set, requires machine-id on Linux, and falls back to the stable set elsewhere.
 * Blank or unusable values are left out, while read failures surface as
 * MachineIdentityUnavailableException.
 */
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32;
namespace CallaVia.Studio.Licensing;

public sealed class DefaultMachineIdentitySource : IMachineIdentitySource, ILegacyMachineIdentitySource, IPrimaryMachineIdentitySource
{
    public IReadOnlyDictionary<string, string> ReadPrimaryIdentifiers()
    {
        // On Windows the primary set is the MachineGuid-only dictionary, the same one
        // ReadLegacyIdentifiers returns. ReadMachineGuid throws when the GUID is missing, so this
        // branch never returns an empty result.
        if (OperatingSystem.IsWindows()) return ReadWindowsLegacyIdentifiers();
        if (OperatingSystem.IsLinux())
        {
            var identifiers = new Dictionary<string, string>(StringComparer.Ordinal);
            AddFileValue(identifiers, "linux.machine-id", "/etc/machine-id");
            // Unlike ReadLinuxIdentifiers, a missing or blank /etc/machine-id is an error here,
            // and the DMI product UUID is not consulted.
            return identifiers.Count == 0
                ? throw new MachineIdentityUnavailableException("The Linux machine-id is unavailable.")
                : identifiers;
        }

        // macOS and every other platform use the stable set, so a platform that is neither
        // Windows, Linux nor macOS gets PlatformNotSupportedException from it.
        return ReadStableIdentifiers();
    }

    public IReadOnlyDictionary<string, string> ReadStableIdentifiers()
    {
        if (OperatingSystem.IsWindows()) return ReadWindowsIdentifiers();
        if (OperatingSystem.IsLinux()) return ReadLinuxIdentifiers();
        if (OperatingSystem.IsMacOS()) return ReadMacIdentifiers();
        throw new PlatformNotSupportedException("Machine licensing is not supported on this operating system.");
    }
    public IReadOnlyDictionary<string, string> ReadLegacyIdentifiers()
    {
        return OperatingSystem.IsWindows() ? ReadWindowsLegacyIdentifiers() : ReadStableIdentifiers();
    }


    [SupportedOSPlatform("windows")]
    private static IReadOnlyDictionary<string, string> ReadWindowsIdentifiers()
    {
        // MachineGuid is the only mandatory entry, because ReadMachineGuid throws instead of
        // returning null. The other readers may yield null, which AddValue skips, but WMI query
        // failures still propagate as exceptions.
        var identifiers = new Dictionary<string, string>(StringComparer.Ordinal);
        AddValue(identifiers, "windows.machine-guid", ReadMachineGuid());
        AddValue(identifiers, "windows.smbios-system-uuid", ReadSmbiosSystemUuid());
        AddValue(identifiers, "windows.system-disk-serial", ReadSystemDiskSerial());
        AddValue(identifiers, "windows.tpm-ekpub-sha256", WindowsTpmIdentity.TryReadEkPublicKeyHash());
        return identifiers;
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyDictionary<string, string> ReadWindowsLegacyIdentifiers()
        => CreateResult("windows.machine-guid", ReadMachineGuid());

    [SupportedOSPlatform("windows")]
    private static string? ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The value must be a non-blank string. A missing key, a missing value or a non-string
            // value all take the throw branch.
            return key?.GetValue("MachineGuid") as string is { } value && !string.IsNullOrWhiteSpace(value)
                ? value
                : throw new MachineIdentityUnavailableException("The Windows MachineGuid is unavailable.");
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Access and I/O failures are wrapped here. The unavailable exception thrown inside
            // the try doesn't match this filter, so it passes through unchanged.
            throw new MachineIdentityUnavailableException("Unable to read the Windows MachineGuid.", exception);
        }
    }

    /// <summary>
    /// Returns the first UUID that parses as a GUID and is neither Guid.Empty nor the all-f value,
    /// as checked by IsUsableUuid.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? ReadSmbiosSystemUuid()
        => ReadFirstWmiString(@"root\CIMV2", "SELECT UUID FROM Win32_ComputerSystemProduct", "UUID", IsUsableUuid);

    [SupportedOSPlatform("windows")]
    private static string? ReadSystemDiskSerial()
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory);
        if (string.IsNullOrWhiteSpace(root)) return null;
        // Builds a WMI object path for the system volume. For a system directory of
        // C:\Windows\system32, the root C:\ is trimmed to C:, giving
        // Win32_LogicalDisk.DeviceID="C:".
        var volumePath = "Win32_LogicalDisk.DeviceID=\"" + root.TrimEnd(Path.DirectorySeparatorChar) + "\"";
        try
        {
            using var logicalDisk = new ManagementObject(volumePath);
            // Walks from the logical disk to its partitions and then to the physical drives. It
            // returns the first serial that is non-blank after normalization, and each WMI object
            // is disposed as the loop moves on.
            foreach (ManagementObject partition in logicalDisk.GetRelated("Win32_DiskPartition"))
            {
                using var currentPartition = partition;
                foreach (ManagementObject drive in currentPartition.GetRelated("Win32_DiskDrive"))
                {
                    using var currentDrive = drive;
                    if (NormalizeIdentifier(currentDrive["SerialNumber"]?.ToString()) is { } serial) return serial;
                }
            }
        }
        catch (ManagementException exception)
        {
            throw new MachineIdentityUnavailableException("The system disk WMI query failed.", exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new MachineIdentityUnavailableException("The system disk WMI query was denied.", exception);
        }

        // No partition or drive had a usable serial, so the caller omits the entry.
        return null;
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadFirstWmiString(string scope, string query, string property, Func<string, bool>? validator = null)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            foreach (var item in searcher.Get())
            {
                using var current = item;
                var value = NormalizeIdentifier(current[property]?.ToString());
                // A value that normalizes to null or fails the optional validator is skipped and
                // the next result is tried. Null is returned when none qualifies.
                if (value is not null && (validator is null || validator(value))) return value;
            }
        }
        catch (ManagementException exception)
        {
            throw new MachineIdentityUnavailableException($"The hardware WMI query for {property} failed.", exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new MachineIdentityUnavailableException($"The hardware WMI query for {property} was denied.", exception);
        }

        return null;
    }



    private static IReadOnlyDictionary<string, string> ReadLinuxIdentifiers()
    {
        var identifiers = new Dictionary<string, string>(StringComparer.Ordinal);
        AddFileValue(identifiers, "linux.machine-id", "/etc/machine-id");
        AddFileValue(identifiers, "linux.dmi-product-uuid", "/sys/class/dmi/id/product_uuid");
        return identifiers;
    }

    private static IReadOnlyDictionary<string, string> ReadMacIdentifiers()
    {
        // Runs ioreg on the platform expert device so its properties, including IOPlatformUUID,
        // are printed to standard output.
        using var process = Process.Start(new ProcessStartInfo("/usr/sbin/ioreg")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-rd1", "-c", "IOPlatformExpertDevice" }
        }) ?? throw new InvalidOperationException("Unable to start ioreg.");
        // Standard output is read to the end before WaitForExit, so the child cannot block on a
        // full pipe while this process waits for it to exit.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("ioreg failed while reading the platform UUID.");
        const string marker = "\"IOPlatformUUID\" = \"";
        var start = output.IndexOf(marker, StringComparison.Ordinal);
        // A missing marker yields an empty dictionary rather than an error.
        if (start < 0) return new Dictionary<string, string>(StringComparer.Ordinal);
        start += marker.Length;
        // The UUID ends at the next quote. For the text "IOPlatformUUID" = "ABC-1", start points
        // at A and end at the closing quote, giving ABC-1, which AddValue later lowercases to
        // abc-1.
        var end = output.IndexOf('"', start);
        var value = end > start ? output[start..end] : null;
        return CreateResult("macos.platform-uuid", value);
    }

    private static IReadOnlyDictionary<string, string> CreateResult(string name, string? value)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        AddValue(result, name, value);
        return result;
    }

    private static void AddValue(IDictionary<string, string> target, string name, string? value)
    {
        // Null or blank values are dropped, and a repeated name overwrites the earlier entry.
        if (NormalizeIdentifier(value) is { } normalized) target[name] = normalized;
    }

    private static string? NormalizeIdentifier(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Removes every whitespace character, not just those at the ends, then lowercases with the
        // invariant culture. For example, " AB CD-12" with a trailing newline becomes "abcd-12".
        return new string(value.Where(character => !char.IsWhiteSpace(character)).ToArray()).ToLowerInvariant();
    }

    private static bool IsUsableUuid(string value)
        => Guid.TryParse(value, out var guid) && guid != Guid.Empty && guid != new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff");

    private static void AddFileValue(IDictionary<string, string> target, string name, string path)
    {
        // A missing file or directory just leaves the entry out, while other I/O and access
        // failures are wrapped. The two missing-path catches must stay ahead of IOException
        // because they derive from it.
        try { AddValue(target, name, File.ReadAllText(path)); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        catch (IOException exception) { throw new MachineIdentityUnavailableException($"The machine identifier {name} is unavailable.", exception); }
        catch (UnauthorizedAccessException exception) { throw new MachineIdentityUnavailableException($"The machine identifier {name} is inaccessible.", exception); }
    }
}
