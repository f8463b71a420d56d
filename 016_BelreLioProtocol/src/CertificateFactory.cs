using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BelreLio.Protocol;

/// <summary>
/// Builds a fresh RSA key pair and a matching self-signed TLS client certificate.
/// The private key is returned as PKCS#8 PEM so the rest of the code can treat it
/// exactly like a key that shipped with a certificate.
/// </summary>
public static class CertificateFactory
{
    private const int KeySizeBits = 2048;

    private const int ValidityDays = 3650;

    /// <summary>Returns the certificate and its private key as PEM text.</summary>
    public static (string CertificatePem, string PrivateKeyPem) CreateSelfSigned(string commonName)
    {
        // The common name goes into both the subject and a DNS subject alternative name, so it
        // must be a non-blank value that is valid as a DNS name.
        ArgumentException.ThrowIfNullOrWhiteSpace(commonName);

        using var rsa = RSA.Create(KeySizeBits);
        var request = new CertificateRequest(
            new X500DistinguishedName($"CN={commonName}"),
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1)
        {
            CertificateExtensions =
            {
                // Basic constraints with the CA bit clear mark this as a leaf
                // rather than a certificate authority.
                new X509BasicConstraintsExtension(certificateAuthority: false, hasPathLengthConstraint: false,
                    pathLengthConstraint: 0, critical: false),
            },
        };

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(commonName);
        request.CertificateExtensions.Add(san.Build(critical: false));

        var now = DateTimeOffset.UtcNow;
        // The certificate is valid from this instant for ValidityDays, so with 3650 days it lasts
        // roughly ten years and is not yet valid on a host whose clock runs behind.
        using var certificate = request.CreateSelfSigned(now, now.AddDays(ValidityDays));

        // The key is exported from the same RSA instance that signed the request, so the PEM pair
        // always matches.
        return (certificate.ExportCertificatePem(), rsa.ExportPkcs8PrivateKeyPem());
    }
}
