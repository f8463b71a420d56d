/*
 * Reads the TPM endorsement key public blob through the platform key storage provider and returns
 * its SHA-256 as lowercase hex, or null when the system reports no TPM. NCrypt is called twice,
 * first with no buffer to learn the size, then to fill a buffer of that size. Any other failing
 * status throws MachineIdentityUnavailableException. The provider handle is released in finally on
 * every path once it has been opened.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace CallaVia.Studio.Licensing;

[SupportedOSPlatform("windows")]
internal static partial class WindowsTpmIdentity
{
    private const string PlatformCryptoProvider = "Microsoft Platform Crypto Provider";
    private const string EkPublicKeyProperty = "PCP_EKPUB";
    private const int Success = 0;

    // NTE_NOT_SUPPORTED (0x80090029) and NTE_DEVICE_NOT_FOUND (0x80090035)
    // mean no TPM identity is available; both are treated as absent hardware.
    private const int NteNotSupported = unchecked((int)0x80090029);
    private const int NteDeviceNotFound = unchecked((int)0x80090035);

    public static string? TryReadEkPublicKeyHash()
    {
        // Zero marks that no handle was opened, so finally skips the free.
        nint provider = 0;
        try
        {
            int status = NCryptOpenStorageProvider(
                out provider,
                PlatformCryptoProvider,
                0);
            if (status != Success)
            {
                return HandleUnavailableProperty(status, "open provider");
            }

            status = NCryptGetProperty(
                provider,
                EkPublicKeyProperty,
                output: null,
                outputSize: 0,
                out int requiredBytes,
                0);
            // A size of zero, below zero or above 16 KiB is rejected; with status 0 the call below
            // gets a code outside the two absent-hardware ones and throws.
            if (status != Success || requiredBytes <= 0 || requiredBytes > 16 * 1024)
            {
                return HandleUnavailableProperty(status, "query EK size");
            }

            // The second call may report fewer bytes than requested, so only that prefix is
            // hashed.
            byte[] buffer = new byte[requiredBytes];
            status = NCryptGetProperty(
                provider,
                EkPublicKeyProperty,
                buffer,
                buffer.Length,
                out int resultBytes,
                0);
            if (status != Success || resultBytes <= 0 || resultBytes > buffer.Length)
            {
                return HandleUnavailableProperty(status, "read EK");
            }

            // The 32-byte digest becomes 64 lowercase hex characters.
            return Convert.ToHexString(
                    SHA256.HashData(buffer.AsSpan(0, resultBytes)))
                .ToLowerInvariant();
        }
        finally
        {
            if (provider != 0)
            {
                NCryptFreeObject(provider);
            }
        }
    }

    /// <summary>
    /// Maps the two absent-hardware codes to null; any other status is put in the message as eight
    /// hex digits along with the failed step.
    /// </summary>
    private static string? HandleUnavailableProperty(int status, string operation)
    {
        if (status is NteNotSupported or NteDeviceNotFound)
        {
            return null;
        }

        throw new MachineIdentityUnavailableException(
            $"The TPM identity is unavailable ({operation}, 0x{status:X8}).");
    }

    /// <summary>
    /// Strings are passed as UTF-16 to match the wide-character NCrypt functions.
    /// </summary>
    [LibraryImport(
        "ncrypt.dll",
        StringMarshalling = StringMarshalling.Utf16)]
    private static partial int NCryptOpenStorageProvider(
        out nint provider,
        string providerName,
        uint flags);

    [LibraryImport(
        "ncrypt.dll",
        StringMarshalling = StringMarshalling.Utf16)]
    private static partial int NCryptGetProperty(
        nint objectHandle,
        string propertyName,
        byte[]? output,
        int outputSize,
        out int resultSize,
        uint flags);

    /// <summary>
    /// Releases the provider handle opened by NCryptOpenStorageProvider.
    /// </summary>
    [LibraryImport("ncrypt.dll")]
    private static partial int NCryptFreeObject(nint objectHandle);
}
