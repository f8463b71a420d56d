namespace CallaVia.Studio.Services.ProjectSync;

/// <summary>
/// The content of a file as its lower-case SHA-256 and length: equal fingerprints mean equal bytes.
/// </summary>
public sealed record ProjectSyncFileFingerprint
{
    public ProjectSyncFileFingerprint(string sha256, long length)
    {
        ProjectSyncPersistenceValidation.ValidateSha256(sha256, nameof(sha256));
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        Sha256 = sha256;
        Length = length;
    }

    public string Sha256 { get; }
    public long Length { get; }
}
