using System.Security.Cryptography.X509Certificates;
using BelreLio.Protocol;

namespace CallaVia.Studio.Services.AndroidTv;

/// <summary>
/// The client identity (certificate and key as PEM) this studio presents to one TV, one pair of
/// files per device id.
/// </summary>
public sealed class AndroidTvCredentialStore(string? directory = null)
{
    private readonly string _directory = Path.GetFullPath(directory ?? Path.Combine(StudioDataPaths.Root, "Data", "AndroidTv"));
    private readonly Lock _gate = new();

    public X509Certificate2 GetOrCreate(Guid id)
    {
        string certificatePath = Path.Combine(_directory, id.ToString("N") + ".crt"), keyPath = Path.Combine(_directory, id.ToString("N") + ".key");
        lock (_gate)
        {
            if (!File.Exists(certificatePath) || !File.Exists(keyPath))
            {
                Directory.CreateDirectory(_directory);
                var (certificatePem, keyPem) = CertificateFactory.CreateSelfSigned("atvremote");
                File.WriteAllText(keyPath, keyPem);
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                File.WriteAllText(certificatePath, certificatePem);
            }
            return Certificates.LoadClientCertificate(certificatePath, keyPath);
        }
    }

    public void Forget(Guid id)
    {
        lock (_gate)
        {
            File.Delete(Path.Combine(_directory, id.ToString("N") + ".crt"));
            File.Delete(Path.Combine(_directory, id.ToString("N") + ".key"));
        }
    }
}
