/*
 * Builds a lease as the verifier expects it: a 37-byte payload followed by an Ed25519 signature
 * over ComputeSigningHash of that payload, all Base64 encoded. One test covers verification,
 * tampering and a foreign key; the other round-trips the lease through FileLicenseStore.
 */
using System.Buffers.Binary;
using CallaVia.Studio.Licensing;
using NSec.Cryptography;
using Xunit;

namespace CallaVia.Studio.Tests.Licensing;

public sealed class LicenseLeaseTests
{
    private static readonly byte[] Fingerprint = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
    /// <summary>
    /// A fixed clock makes the lease window, one day before Now to 30 days after, independent of
    /// the real date.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);

    private static (string Lease, byte[] PublicKey) SignLease()
    {
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        // Byte 0 is 1 and bytes 1–16 are the fingerprint. Bytes 17–24 hold Now minus one day and
        // Now plus 30 days as big-endian Unix seconds, bytes 25–28 hold 7, and bytes 29–36 hold
        // the license ID.
        var payload = new byte[37];
        payload[0] = 1;
        Fingerprint.CopyTo(payload, 1);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(17), (uint)Now.AddDays(-1).ToUnixTimeSeconds());
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(21), (uint)Now.AddDays(30).ToUnixTimeSeconds());
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(25), 7);
        payload.AsSpan(29, 8).Fill(0xAB);
        var signature = SignatureAlgorithm.Ed25519.Sign(key, LicenseLeaseVerifier.ComputeSigningHash(payload));
        return (Convert.ToBase64String([.. payload, .. signature]), key.PublicKey.Export(KeyBlobFormat.RawPublicKey));
    }

    [Fact]
    public void SignedLeaseVerifiesAndAnyChangeOrTheProductKeyRefusesIt()
    {
        var (lease, publicKey) = SignLease();
        var verifier = new LicenseLeaseVerifier(publicKey);

        var result = verifier.Verify(lease, Fingerprint, Now);
        Assert.True(result.IsValid);
        // The eight 0xAB bytes at 29–36 come back as the lower-case hex ID.
        Assert.Equal("abababababababab", result.Lease!.LicenseIdHex);

        var tampered = Convert.FromBase64String(lease);
        // Byte 22 lies inside the 21–24 time field, so flipping one bit there breaks the
        // signature.
        tampered[22] ^= 0x01;
        Assert.Equal(LicenseValidationCode.InvalidSignature,
            verifier.Verify(Convert.ToBase64String(tampered), Fingerprint, Now).Code);

        // The product's built-in key did not sign this lease, so it is refused too.
        var product = new LicenseLeaseVerifier(StudioLicenseProduct.GetPublicKey());
        Assert.Equal(LicenseValidationCode.InvalidSignature, product.Verify(lease, Fingerprint, Now).Code);
    }

    [Fact]
    public async Task FileStoreKeepsTheLeaseAcrossAReload()
    {
        var (lease, publicKey) = SignLease();
        var directory = Directory.CreateTempSubdirectory("callavia-lease-");
        try
        {
            var path = Path.Combine(directory.FullName, "license.lease");
            await new FileLicenseStore(path).SaveAsync(new StoredLicense(lease, true, Now.AddDays(30)), TestContext.Current.CancellationToken);

            // A second store instance reads the file back, so the lease really comes from disk.
            var stored = await new FileLicenseStore(path).LoadAsync(TestContext.Current.CancellationToken);

            Assert.NotNull(stored);
            Assert.Equal(Now.AddDays(30), stored.LicenseExpiresAt);
            Assert.True(new LicenseLeaseVerifier(publicKey).Verify(stored.Lease, Fingerprint, Now).IsValid);
            // Exactly one file remains, so the store leaves nothing else in the directory.
            Assert.Single(directory.GetFiles());
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }
}
