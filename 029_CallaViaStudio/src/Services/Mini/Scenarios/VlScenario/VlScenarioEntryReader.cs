/*
 * Streams one ZIP entry through a pooled buffer and computes CRC32 on every chunk. Depending on
 * the caller it also computes a SHA-256 hex digest or keeps an in-memory copy of the bytes.
 * ReadBytesAsync asks for the copy without hashing, ReadResourceAsync asks for the hash without
 * the copy, and both go through ReadAsync. When a read budget is given, its per-entry limit is
 * checked as bytes arrive, and the entry total is charged to the budget once at the end. A result
 * is returned only when the streamed length and CRC32 match the entry's central-directory values.
 */
using System.Buffers;
using System.IO.Compression;
using System.IO.Hashing;
using System.Security.Cryptography;

namespace CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

internal static class VlScenarioEntryReader
{
    /// <summary>
    /// This is the minimum size requested from the pool. ArrayPool may return a larger array, and
    /// the loop reads into the whole rented length.
    /// </summary>
    private const int BufferSize = 81920;

    internal static async Task<VlScenarioEntryReadResult> ReadBytesAsync(
        ZipArchiveEntry entry,
        CancellationToken cancellationToken,
        VlScenarioReadBudget? readBudget = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return await ReadAsync(
            entry,
            materialize: true,
            computeSha256: false,
            cancellationToken,
            readBudget).ConfigureAwait(false);
    }

    internal static async Task<VlScenarioEntryReadResult> ReadResourceAsync(
        ZipArchiveEntry entry,
        CancellationToken cancellationToken,
        VlScenarioReadBudget? readBudget = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return await ReadAsync(
            entry,
            materialize: false,
            computeSha256: true,
            cancellationToken,
            readBudget).ConfigureAwait(false);
    }

    private static async Task<VlScenarioEntryReadResult> ReadAsync(
        ZipArchiveEntry entry,
        bool materialize,
        bool computeSha256,
        CancellationToken cancellationToken,
        VlScenarioReadBudget? readBudget)
    {
        ArgumentNullException.ThrowIfNull(entry);
        cancellationToken.ThrowIfCancellationRequested();

        Stream entryStream;
        try
        {
            // Open reports an entry it cannot decode by throwing InvalidDataException, which is
            // mapped to UnsupportedEntry. Failures while reading the payload below map to
            // InvalidArchive instead.
            entryStream = entry.Open();
        }
        catch (InvalidDataException ex)
        {
            throw new VlScenarioContractException(
                VlScenarioContractErrorCode.UnsupportedEntry,
                "Entry uses an unsupported ZIP feature.",
                ex);
        }

        await using var ownedEntryStream = entryStream.ConfigureAwait(false);
        using var sha256 = computeSha256 ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
        using var materialized = materialize ? new MemoryStream() : null;
        var crc32 = new Crc32();
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);

        try
        {
            long actualLength = 0;
            // Without a budget the limit is long.MaxValue, so the in-loop check never fires and
            // only the checked addition bounds the running length.
            long entryLimit = readBudget?.GetEntryLimit(entry.FullName) ?? long.MaxValue;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                int bytesRead;
                try
                {
                    bytesRead = await entryStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (InvalidDataException ex)
                {
                    throw new VlScenarioContractException(
                        VlScenarioContractErrorCode.InvalidArchive,
                        "Entry payload is corrupt.",
                        ex);
                }
                catch (IOException ex)
                {
                    throw new VlScenarioContractException(
                        VlScenarioContractErrorCode.InvalidArchive,
                        "Entry payload could not be read.",
                        ex);
                }

                if (bytesRead == 0)
                {
                    break;
                }

                // Checking after each chunk stops an oversized entry early. With a 64 MiB JSON
                // limit, the first chunk that takes the running length past 67,108,864 makes
                // AddActualBytes throw, because entryBytes exceeds entryLimit, and the rest of the
                // entry is never read.
                actualLength = checked(actualLength + bytesRead);
                if (actualLength > entryLimit)
                {
                    readBudget?.AddActualBytes(actualLength, entryLimit);
                }

                var chunk = buffer.AsSpan(0, bytesRead);
                crc32.Append(chunk);
                sha256?.AppendData(chunk);
                materialized?.Write(chunk);
            }

            // The completed length is charged to the budget's running total exactly once per
            // entry. Calling this on every chunk instead would count earlier bytes again.
            readBudget?.AddActualBytes(actualLength, entryLimit);
            uint actualCrc32 = crc32.GetCurrentHashAsUInt32();
            // Both values come from the archive index that ValidateIndex used for declared sizes.
            // A payload that decompresses to a different length or content than its record claims
            // is rejected here.
            if (actualLength != entry.Length ||
                actualCrc32 != entry.Crc32)
            {
                throw new VlScenarioContractException(
                    VlScenarioContractErrorCode.IntegrityMismatch,
                    "Entry length or CRC32 does not match central-directory metadata.");
            }

            // Lowercase hex yields 64 characters, the same shape the manifest requires of resource
            // ids.
            string? actualSha256 = sha256 is null
                ? null
                : Convert.ToHexStringLower(sha256.GetHashAndReset());

            return new VlScenarioEntryReadResult(
                materialized?.ToArray(),
                actualLength,
                actualCrc32,
                actualSha256);
        }
        finally
        {
            // The buffer goes back to the pool even when a read, a budget check or the integrity
            // check throws.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}

/// <summary>
/// Bytes is null for an entry read through ReadResourceAsync, and Sha256 is null for one read
/// through ReadBytesAsync. Length and Crc32 hold the values already checked against the central
/// directory.
/// </summary>
internal sealed class VlScenarioEntryReadResult
{
    internal VlScenarioEntryReadResult(byte[]? bytes, long length, uint crc32, string? sha256)
    {
        Bytes = bytes;
        Length = length;
        Crc32 = crc32;
        Sha256 = sha256;
    }

    internal byte[]? Bytes { get; }

    internal long Length { get; }

    internal uint Crc32 { get; }

    internal string? Sha256 { get; }
}
