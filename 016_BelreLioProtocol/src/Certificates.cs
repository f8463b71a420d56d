/*
 * Turns PEM certificate and private-key text, read from files or passed directly, into an
 * X509Certificate2 that holds its private key, and reads back the RSA public numbers of such a
 * certificate. LoadClientCertificate only reads the two files and hands the text to FromPem.
 * FromPem first runs the key through NormalisePrivateKeyPem, so only a PKCS#8 "PRIVATE KEY" block
 * reaches CreateFromPem. It then exports the pairing as PFX bytes and re-imports them with
 * platform-specific storage flags.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BelreLio.Protocol;

/// <summary>Loads client certificates in either on-disk form used by the lab.</summary>
public static class Certificates
{
    /// <summary>
    /// Loads a certificate whose private key is stored in a separate PEM file.
    /// </summary>
    public static X509Certificate2 LoadClientCertificate(string certificatePath, string privateKeyPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(certificatePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPath);

        return FromPem(File.ReadAllText(certificatePath), File.ReadAllText(privateKeyPath));
    }

    /// <summary>Loads a certificate expressed as PEM text.</summary>
    public static X509Certificate2 FromPem(string certificatePem, string privateKeyPem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(certificatePem);
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPem);

        var normalisedKey = NormalisePrivateKeyPem(privateKeyPem);

        using var joined = X509Certificate2.CreateFromPem(certificatePem.AsSpan(), normalisedKey.AsSpan());
        // The PFX bytes carry the private key, which is why the finally block wipes them whether
        // or not the import succeeds.
        var bundle = joined.Export(X509ContentType.Pfx);
        try
        {
            // Windows TLS cannot use an ephemeral key; elsewhere an ephemeral
            // import avoids filesystem permissions.
            var flags = OperatingSystem.IsWindows()
                ? X509KeyStorageFlags.Exportable
                : X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet;

            return X509CertificateLoader.LoadPkcs12(bundle, password: null, flags);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bundle);
        }
    }

    /// <summary>
    /// Accepts PRIVATE KEY and RSA PRIVATE KEY; the PKCS#1 form is rewritten as PKCS#8.
    /// </summary>
    public static string NormalisePrivateKeyPem(string privateKeyPem)
    {
        // Only the first PEM block in the text is examined, and its label alone decides the
        // handling.
        if (!PemEncoding.TryFind(privateKeyPem.AsSpan(), out var fields))
        {
            throw new CryptographicException("No PEM block found in the private key.");
        }

        var label = privateKeyPem[fields.Label];

        switch (label)
        {
            case "PRIVATE KEY":
                // Text that is already PKCS#8 passes through unchanged, including anything around
                // the block.
                return privateKeyPem;
            case "ENCRYPTED PRIVATE KEY":
                throw new CryptographicException(
                    "The private key is encrypted. Decrypt it first, e.g. `openssl pkcs8 -topk8 -nocrypt -in key.pem -out key_pkcs8.pem`.");
            case "RSA PRIVATE KEY":
                {
                    // PKCS#1 DER is imported into a temporary RSA object and re-exported as
                    // PKCS#8, so callers always receive a "PRIVATE KEY" block.
                    var der = Convert.FromBase64String(privateKeyPem[fields.Base64Data]);
                    using var rsa = RSA.Create();
                    rsa.ImportRSAPrivateKey(der, out _);
                    return PemEncoding.WriteString("PRIVATE KEY", rsa.ExportPkcs8PrivateKey());
                }
            default:
                throw new CryptographicException($"Unsupported private key encoding '{label}'.");
        }
    }

    internal static (byte[] Modulus, byte[] Exponent) GetPublicNumbers(X509Certificate2 certificate)
    {
        using var rsa = certificate.GetRSAPublicKey()
            ?? throw new CryptographicException("The certificate does not hold an RSA public key.");

        // Passing false exports only the public parameters.
        var p = rsa.ExportParameters(false);
        return (StripLeadingZeros(p.Modulus ?? throw new CryptographicException("RSA modulus is missing.")),
                StripLeadingZeros(p.Exponent ?? throw new CryptographicException("RSA exponent is missing.")));
    }

    /// <summary>
    /// Drops leading zero bytes but always keeps at least one byte. For example, [00 01 00 01]
    /// becomes [01 00 01], while [00 00] becomes [00]. When there is no leading zero, the same
    /// array is returned rather than a copy.
    /// </summary>
    private static byte[] StripLeadingZeros(byte[] value)
    {
        var offset = 0;
        while (offset < value.Length - 1 && value[offset] == 0)
        {
            offset++;
        }

        return offset == 0 ? value : value[offset..];
    }
}
