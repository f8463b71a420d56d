/*
 * Turns a file the user picked into scenario material. The file's extension is checked against the
 * requested route, at most 20 MiB of the file is read into memory, and the text extractor runs
 * over those bytes. The result is a prepared candidate, a rejection with an error code, or a
 * cancellation. The Txt route accepts only ".txt" and yields the display name and text. The
 * Attachment route accepts the extensions in the media-type table and also reports the media type,
 * byte length, SHA-256 and truncation flag. The read and extraction failures it expects become
 * result codes, not exceptions.
 */
using System.Security.Cryptography;
using CallaVia.Studio.Ai.Documents;
using CallaVia.Studio.Services.Mini.Scenarios;

namespace CallaVia.Studio.Services.Mini.Scenarios.Desktop;

internal sealed class DocumentMiniScenarioFilePreparation : IMiniScenarioFilePreparation
{
    /// <summary>
    /// Picker patterns: ".txt" plus every extension accepted on the attachment route
    /// (<see cref="AttachmentMediaTypes"/>).
    /// </summary>
    internal static IReadOnlyList<string> GetFilePickerPatterns() =>
        [.. new[] { ".txt" }.Concat(AttachmentMediaTypes.Keys).Select(static extension => "*" + extension)];

    /// <summary>
    /// Keys compare case-insensitively, so ".PDF" resolves like ".pdf". The same keys feed the
    /// picker patterns, so adding an entry widens both the picker and the attachment route.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AttachmentMediaTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        [".csv"] = "text/csv",
        [".tsv"] = "text/tab-separated-values",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
    };

    private readonly DocumentTextExtractor _extractor;

    internal DocumentMiniScenarioFilePreparation(DocumentTextExtractor extractor)
    {
        _extractor = extractor ?? throw new ArgumentNullException(nameof(extractor));
    }

    public async ValueTask<MiniScenarioFilePreparationResult> PrepareAsync(
        MiniScenarioFileDescriptor descriptor,
        MiniScenarioFileRoute route,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // Checked before any file is opened, so a request that is already cancelled does no I/O
        // and reports Cancelled instead of throwing.
        if (cancellationToken.IsCancellationRequested)
        {
            return MiniScenarioFilePreparationResult.Cancelled();
        }

        var extension = MiniScenarioFileRoutePolicy.NormalizeExtension(descriptor.Extension);
        if (!TryResolveMediaType(extension, route, out var mediaType))
        {
            // An extension missing from the table on the Attachment route gives UnsupportedType,
            // for example ".exe", or ".txt", which is not in the table. Every other mismatch gives
            // OpaqueFormat, for example ".pdf" on the Txt route.
            return MiniScenarioFilePreparationResult.Rejected(route == MiniScenarioFileRoute.Attachment && !AttachmentMediaTypes.ContainsKey(extension)
                ? MiniScenarioMaterialErrorCode.UnsupportedType
                : MiniScenarioMaterialErrorCode.OpaqueFormat);
        }

        byte[] bytes;
        try
        {
            // The source stream is disposed when this try block ends, so the file is closed before
            // extraction starts on the in-memory copy.
            await using var stream = await descriptor.OpenReadAsync(cancellationToken).ConfigureAwait(false);
            if (!stream.CanRead)
            {
                return MiniScenarioFilePreparationResult.Rejected(MiniScenarioMaterialErrorCode.ReadFailed);
            }

            bytes = await ReadBoundedAsync(stream, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return MiniScenarioFilePreparationResult.Cancelled();
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
            // this filter must stay ahead of the general IOException clause below or they would be
            // reported as ReadFailed.
            return MiniScenarioFilePreparationResult.Rejected(MiniScenarioMaterialErrorCode.SourceDisappeared);
        }
        catch (DocumentExtractionException exception) when (exception.Error == DocumentExtractionError.PayloadTooLarge)
        {
            // Reached when ReadBoundedAsync throws for more than 20 MiB.
            return MiniScenarioFilePreparationResult.Rejected(MiniScenarioMaterialErrorCode.Oversized);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            return MiniScenarioFilePreparationResult.Rejected(MiniScenarioMaterialErrorCode.ReadFailed);
        }

        ExtractedDocument extracted;
        try
        {
            // The extractor reads the same buffered bytes that are later hashed and measured, not
            // a second read of the file.
            await using var extractionStream = new MemoryStream(bytes, writable: false);
            // The name passed to the extractor is "material" plus the normalized extension, so the
            // user's display name never reaches it.
            extracted = await _extractor.ExtractAsync(extractionStream, "material" + extension, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return MiniScenarioFilePreparationResult.Cancelled();
        }
        catch (DocumentExtractionException exception)
        {
            // Only DocumentExtractionException is mapped here; other exceptions from the extractor
            // propagate to the caller.
            return MiniScenarioFilePreparationResult.Rejected(MapExtractionError(exception.Error));
        }

        if (route == MiniScenarioFileRoute.Txt)
        {
            // The Txt candidate carries only the name and text; the truncation flag and the hash
            // are not used on this route.
            return MiniScenarioFilePreparationResult.Prepared(new MiniScenarioTxtMaterialCandidate(
                descriptor.DisplayName,
                extracted.Text));
        }

        // Hash the exact bytes that passed the bounded read and extraction so the reported size,
        // hash, media type and text all describe the same content.
        var sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // mediaType is non-null here because only the Attachment route gets this far with a
        // successful lookup in the table.
        return MiniScenarioFilePreparationResult.Prepared(new MiniScenarioAttachmentMaterialCandidate(
            descriptor.DisplayName,
            mediaType!,
            bytes.Length,
            sha256,
            extracted.Text,
            extracted.Truncated));
    }

    private static bool TryResolveMediaType(string extension, MiniScenarioFileRoute route, out string? mediaType)
    {
        // The Txt route succeeds only for ".txt", in any case, and has no media type.
        if (route == MiniScenarioFileRoute.Txt && string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase))
        {
            mediaType = null;
            return true;
        }

        if (route == MiniScenarioFileRoute.Attachment)
        {
            return AttachmentMediaTypes.TryGetValue(extension, out mediaType);
        }

        mediaType = null;
        return false;
    }

    /// <summary>
    /// Two guards apply. A seekable stream is rejected up front from its Length, and every stream
    /// is also counted as it is read. 20 MiB is 20,971,520 bytes, exactly 256 chunks of 81,920. A
    /// file of exactly that size passes, and one more byte throws.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(Stream stream, CancellationToken cancellationToken)
    {
        // 20 MiB ceiling; the cumulative check also covers streams that do not report a length.
        if (stream.CanSeek && stream.Length > 20L * 1024 * 1024)
        {
            throw new DocumentExtractionException(
                DocumentExtractionError.PayloadTooLarge,
                "Scenario material exceeds the document extraction limit.");
        }

        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        long total = 0;
        while (true)
        {
            var read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                // A zero-length read ends the loop. An empty file yields an empty array, which
                // still goes on to extraction.
                return buffer.ToArray();
            }

            total = checked(total + read);
            if (total > 20L * 1024 * 1024)
            {
                throw new DocumentExtractionException(
                    DocumentExtractionError.PayloadTooLarge,
                    "Scenario material exceeds the document extraction limit.");
            }

            // Bytes are written only after the limit check, so the buffer never holds more than
            // the limit.
            await buffer.WriteAsync(chunk.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Unsupported format and oversize keep their own codes; every other extraction error is
    /// reported as ReadFailed.
    /// </summary>
    private static MiniScenarioMaterialErrorCode MapExtractionError(DocumentExtractionError error) => error switch
    {
        DocumentExtractionError.UnsupportedFormat => MiniScenarioMaterialErrorCode.UnsupportedType,
        DocumentExtractionError.PayloadTooLarge => MiniScenarioMaterialErrorCode.Oversized,
        _ => MiniScenarioMaterialErrorCode.ReadFailed
    };
}
