using System.Diagnostics.CodeAnalysis;

namespace CallaVia.Studio.Services;

/// <summary>
/// Secret material retrieved from the platform vault for one startup command. It is
/// deliberately not an <see cref="AppSettings"/> value.
/// </summary>
internal interface IStreamingSecretVault
{
    /// <summary>
    /// When this returns true, material is non-null.
    /// </summary>
    bool TryRead(string secretId, [NotNullWhen(true)] out StreamingSecretMaterial? material);

    /// <summary>
    /// Never overwrites an existing secret; the result says whether it was written, already there,
    /// or in conflict.
    /// </summary>
    StreamingSecretVaultWriteResult PutIfAbsent(
        string secretId,
        StreamingSecretMaterial material);
}

/// <summary>
/// Conflict is a separate value from AlreadyExists, so callers can treat the two cases differently.
/// </summary>
internal enum StreamingSecretVaultWriteResult
{
    Written,
    AlreadyExists,
    /// <summary>The same material is already stored under the id.</summary>
    Current = AlreadyExists,
    Conflict
}
