/*
 * Derives a 16-byte machine fingerprint by hashing a canonical text form of identifiers from the
 * injected source, behind a fixed domain prefix. GetCurrent hashes the primary identifiers when
 * the source offers them and the stable ones otherwise. GetVerificationCandidates returns that
 * current fingerprint first, then the stable and legacy fingerprints when they differ, so leases
 * bound to an older identity still verify. Every candidate goes through the same Compute step.
 */
using System.Security.Cryptography;
using System.Text;

namespace CallaVia.Studio.Licensing;

public sealed class MachineFingerprintProvider
{
    /// <summary>
    /// Hashed ahead of the identifier text so these digests stay apart from SHA-256 of the same
    /// text in other uses; the trailing NUL ends the tag.
    /// </summary>
    private static readonly byte[] Domain = Encoding.ASCII.GetBytes("VLP-MACHINE-v1\0");
    private readonly IMachineIdentitySource identitySource;

    public MachineFingerprintProvider(IMachineIdentitySource identitySource)
        => this.identitySource = identitySource
            ?? throw new ArgumentNullException(nameof(identitySource));

    public MachineFingerprint GetCurrent() =>
        Compute(identitySource is IPrimaryMachineIdentitySource primary
            ? primary.ReadPrimaryIdentifiers()
            : identitySource.ReadStableIdentifiers());

    public IReadOnlyList<MachineFingerprint> GetVerificationCandidates()
    {
        MachineFingerprint current = GetCurrent();
        // The current fingerprint stays at index 0, ahead of any fallback.
        List<MachineFingerprint> candidates = [current];

        if (identitySource is IPrimaryMachineIdentitySource)
        {
            MachineFingerprint stable = Compute(identitySource.ReadStableIdentifiers());
            // Matching hex means both sources produced the same identity, so no duplicate is
            // added.
            if (!string.Equals(current.Hex, stable.Hex, StringComparison.Ordinal))
            {
                candidates.Add(stable);
            }
        }

        if (identitySource is ILegacyMachineIdentitySource legacySource)
        {
            var legacy = Compute(legacySource.ReadLegacyIdentifiers());
            // The legacy fingerprint is checked against every candidate so far, not only the
            // current one.
            if (!candidates.Any(candidate => string.Equals(candidate.Hex, legacy.Hex, StringComparison.Ordinal)))
            {
                candidates.Add(legacy);
            }
        }

        return candidates;
    }

    private static MachineFingerprint Compute(IReadOnlyDictionary<string, string> identifiers)
    {
        // Blank values are dropped, pairs are sorted by raw key ordinally, and key and value are
        // trimmed: {"b":" 2 ","a":"1","c":" "} becomes "a=1\nb=2".
        string material = string.Join('\n', identifiers
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => $"{pair.Key.Trim()}={pair.Value.Trim()}"));
        // An empty map or one with only blank values ends here.
        if (material.Length == 0)
        {
            throw new InvalidOperationException("No stable machine identifiers are available.");
        }

        byte[] materialBytes = Encoding.UTF8.GetBytes(material);
        byte[] input = GC.AllocateUninitializedArray<byte>(Domain.Length + materialBytes.Length);
        Domain.CopyTo(input, 0);
        materialBytes.CopyTo(input, Domain.Length);

        byte[] digest = SHA256.HashData(input);
        // Keeps only the first FingerprintLength (16) bytes of the 32-byte digest.
        return new MachineFingerprint(digest.AsSpan(0, StudioLicenseProduct.FingerprintLength));
    }
}

public sealed class MachineIdentityUnavailableException : InvalidOperationException
{
    public MachineIdentityUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
