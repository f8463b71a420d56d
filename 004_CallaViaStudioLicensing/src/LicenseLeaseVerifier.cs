/*
 * Checks a signed license lease. It decodes base64 or base64url text into a fixed-size blob,
 * verifies an Ed25519 signature over a SHA-256 hash of a fixed prefix plus the payload, then
 * checks the machine binding and the start and expiry times. The payload holds, in order, a
 * version byte, a 16-byte fingerprint, big-endian Unix-second start and expiry times, a big-endian
 * day count and an 8-byte license id. Failures come back as validation codes rather than
 * exceptions, except for a wrongly sized key or fingerprint.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using NSec.Cryptography;

namespace CallaVia.Studio.Licensing;

public sealed class LicenseLeaseVerifier
{
    /// <summary>
    /// Hashed in front of the payload, trailing NUL included, so a signature only verifies over
    /// input that begins with exactly these bytes.
    /// </summary>
    private static readonly byte[] SigningDomain = Encoding.ASCII.GetBytes("VLP-LEASE-v1\0");

    private const int PayloadLength = 37;
    private const int SignatureLength = 64;
    /// <summary>
    /// 37 payload bytes plus a 64-byte signature make 101 bytes; TryDecode rejects any other
    /// decoded length.
    /// </summary>
    private const int LeaseLength = PayloadLength + SignatureLength;

    private readonly PublicKey publicKey;
    /// <summary>
    /// When true, a lease whose fingerprint bytes are all zero is accepted whatever fingerprint the
    /// caller expects.
    /// </summary>
    private readonly bool allowUnbound;

    public LicenseLeaseVerifier(ReadOnlySpan<byte> publicKey, bool allowUnbound = false)
    {
        if (publicKey.Length != 32) throw new ArgumentException("Ed25519 public key must contain exactly 32 bytes.", nameof(publicKey));
        this.publicKey = PublicKey.Import(SignatureAlgorithm.Ed25519, publicKey, KeyBlobFormat.RawPublicKey);
        this.allowUnbound = allowUnbound;
    }

    public LicenseValidationResult Verify(string encodedLease, ReadOnlySpan<byte> expectedFingerprint, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(encodedLease)) return LicenseValidationResult.Failure(LicenseValidationCode.Missing);
        if (expectedFingerprint.Length != 16) throw new ArgumentException("Machine fingerprint must contain exactly 16 bytes.", nameof(expectedFingerprint));
        if (!TryDecode(encodedLease, out var blob)) return LicenseValidationResult.Failure(LicenseValidationCode.Malformed);
        if (blob[0] != 1) return LicenseValidationResult.Failure(LicenseValidationCode.UnsupportedVersion);

        var payload = blob.AsSpan(0, PayloadLength);
        var signature = blob.AsSpan(PayloadLength, SignatureLength);
        // The signature is checked before any field is read, so fingerprint, times and id come
        // only from signed bytes.
        var digest = ComputeSigningHash(payload);
        if (!SignatureAlgorithm.Ed25519.Verify(publicKey, digest, signature))
            return LicenseValidationResult.Failure(LicenseValidationCode.InvalidSignature);

        var fingerprint = payload.Slice(1, 16);
        var unbound = IsAllZero(fingerprint);
        if (unbound && !allowUnbound) return LicenseValidationResult.Failure(LicenseValidationCode.UnboundNotAllowed);
        // FixedTimeEquals compares all 16 bytes without stopping at the first difference.
        if (!unbound && !CryptographicOperations.FixedTimeEquals(fingerprint, expectedFingerprint))
            return LicenseValidationResult.Failure(LicenseValidationCode.FingerprintMismatch);

        var notBeforeSeconds = BinaryPrimitives.ReadUInt32BigEndian(payload.Slice(17, 4));
        var expiresSeconds = BinaryPrimitives.ReadUInt32BigEndian(payload.Slice(21, 4));
        var notBefore = DateTimeOffset.FromUnixTimeSeconds(notBeforeSeconds);
        // An expiry of 0 means the lease never expires, and ExpiresAt stays null.
        var expiresAt = expiresSeconds == 0 ? null : (DateTimeOffset?)DateTimeOffset.FromUnixTimeSeconds(expiresSeconds);
        if (notBefore > now) return LicenseValidationResult.Failure(LicenseValidationCode.NotYetValid);

        var maximumAgeDays = BinaryPrimitives.ReadUInt32BigEndian(payload.Slice(25, 4));
        var licenseId = Convert.ToHexString(payload.Slice(29, 8)).ToLowerInvariant();
        // The stored EncodedValue has whitespace removed, matching the text that was decoded.
        var lease = new LicenseLease(
            blob[0],
            Convert.ToHexString(fingerprint).ToLowerInvariant(),
            notBefore,
            expiresAt,
            maximumAgeDays,
            licenseId,
            RemoveWhitespace(encodedLease));

        // Expiry is exclusive, so a lease expiring exactly at now is already Expired, and unlike
        // NotYetValid this failure still carries the decoded lease.
        if (expiresAt is { } concreteExpiry && concreteExpiry <= now)
            return new LicenseValidationResult(false, LicenseValidationCode.Expired, lease);
        return LicenseValidationResult.Success(lease);
    }

    internal static byte[] ComputeSigningHash(ReadOnlySpan<byte> payload)
    {
        var input = GC.AllocateUninitializedArray<byte>(SigningDomain.Length + payload.Length);
        SigningDomain.CopyTo(input, 0);
        payload.CopyTo(input.AsSpan(SigningDomain.Length));
        return SHA256.HashData(input);
    }

    private static bool TryDecode(string value, out byte[] blob)
    {
        // Accepts base64url by mapping '-' and '_' back and restoring padding: a 101-byte lease is
        // 135 unpadded characters, 135 % 4 = 3, so one '=' is added; a remainder of 1 never comes
        // from valid base64.
        var normalized = RemoveWhitespace(value).Replace('-', '+').Replace('_', '/');
        var extra = normalized.Length % 4;
        if (extra == 1) { blob = []; return false; }
        if (extra > 0) normalized = normalized.PadRight(normalized.Length + 4 - extra, '=');
        try
        {
            blob = Convert.FromBase64String(normalized);
            return blob.Length == LeaseLength;
        }
        catch (FormatException)
        {
            blob = [];
            return false;
        }
    }

    private static string RemoveWhitespace(string value) => new(value.Where(character => !char.IsWhiteSpace(character)).ToArray());

    private static bool IsAllZero(ReadOnlySpan<byte> value)
    {
        var accumulator = 0;
        foreach (var item in value) accumulator |= item;
        return accumulator == 0;
    }
}
