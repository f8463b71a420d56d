/*
 * Imports a plain-text file as a ScenarioDocument with one resource. ImportAsync creates a
 * resource workspace and hands the source path to its CaptureFileAsync. It then reads the captured
 * bytes back, decodes them by byte-order mark and wraps the text and resource in a document.
 * Store, I/O and access errors become MiniScenarioTxtImportException codes, and cancellation
 * passes through unchanged. On success the returned candidate takes the workspace; on failure the
 * workspace is disposed here.
 */
using System.Text;
using CallaVia.Studio.Domain.Mini.Scenarios;

namespace CallaVia.Studio.Services.Mini.Scenarios;

internal static class MiniScenarioTxtImporter
{
    internal static async Task<MiniScenarioTxtImportCandidate> ImportAsync(
        string sourcePath,
        string workspaceOwnerRoot,
        MiniScenarioTxtImportOptions options,
        CancellationToken cancellationToken = default,
        Action<Exception>? cleanupFailureSink = null,
        Action<MiniScenarioResourceWorkspace>? cleanupPendingSink = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceOwnerRoot);
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();

        // This method owns the workspace until it moves into the candidate, and the finally block
        // disposes it on every path that leaves it non-null.
        var workspace = MiniScenarioResourceWorkspace.Create(
            workspaceOwnerRoot,
            cleanupFailureSink,
            cleanupPendingSink: cleanupPendingSink);
        // Set in the catch below so that the finally block swallows a disposal error only when an
        // earlier failure is already propagating.
        Exception? primaryFailure = null;
        try
        {
            ScenarioResource resource;
            try
            {
                // Only the SourceNotFound store code maps to SourceNotFound, cancellation is
                // rethrown as is, and I/O or access errors become ReadFailed.
                resource = await workspace.CaptureFileAsync(
                    sourcePath,
                    "text/plain",
                    cancellationToken).ConfigureAwait(false);
            }
            catch (MiniScenarioStoreException exception)
                when (exception.Code == MiniScenarioStoreErrorCode.SourceNotFound)
            {
                throw new MiniScenarioTxtImportException(
                    MiniScenarioTxtImportErrorCode.SourceNotFound,
                    "TXT source was not found.",
                    exception);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new MiniScenarioTxtImportException(
                    MiniScenarioTxtImportErrorCode.ReadFailed,
                    "TXT source could not be captured.",
                    exception);
            }

            byte[] sourceBytes;
            try
            {
                // Decoding works on the bytes read back from the workspace resource, not on the
                // original path.
                sourceBytes = await workspace.ReadResourceBytesAsync(
                    resource,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception) when (
                exception is MiniScenarioStoreException or IOException or UnauthorizedAccessException)
            {
                throw new MiniScenarioTxtImportException(
                    MiniScenarioTxtImportErrorCode.ReadFailed,
                    "Captured TXT source could not be read.",
                    exception);
            }

            // Decode is synchronous and takes no token, so cancellation is checked just before and
            // just after it.
            cancellationToken.ThrowIfCancellationRequested();
            var decoded = Decode(sourceBytes);
            cancellationToken.ThrowIfCancellationRequested();
            // An empty file decodes to an empty string and a file of only spaces or line breaks is
            // whitespace, so both end as EmptyText.
            if (string.IsNullOrWhiteSpace(decoded.Text))
            {
                throw new MiniScenarioTxtImportException(
                    MiniScenarioTxtImportErrorCode.EmptyText,
                    "TXT source does not contain scenario text.");
            }

            // The captured resource goes into the resource list, and its Id goes into the
            // document's second list.
            var scenario = new ScenarioDocument(
                Guid.NewGuid(),
                options.ScenarioName,
                decoded.Text,
                [resource],
                [resource.Id]);
            cancellationToken.ThrowIfCancellationRequested();
            var candidate = new MiniScenarioTxtImportCandidate(
                scenario,
                workspace,
                decoded.Encoding);
            // Clearing the local hands ownership to the candidate, so the finally block does not
            // dispose the workspace the caller now holds.
            workspace = null;
            return candidate;
        }
        catch (Exception exception)
        {
            // Every exception, including cancellation, is recorded and rethrown unchanged.
            primaryFailure = exception;
            throw;
        }
        finally
        {
            // Non-null only when an exception left the try before the handoff.
            if (workspace is not null)
            {
                try
                {
                    // A WorkspaceFailure raised while disposing is dropped so the earlier
                    // exception keeps propagating; any other disposal exception replaces it.
                    await workspace.DisposeAsync().ConfigureAwait(false);
                }
                catch (MiniScenarioStoreException exception)
                    when (primaryFailure is not null
                        && exception.Code == MiniScenarioStoreErrorCode.WorkspaceFailure)
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns the text without its byte-order mark, together with the detected encoding. The
    /// encodings are strict, so malformed or truncated input throws and becomes InvalidEncoding; a
    /// lone 0xC3 byte with no mark, for example, fails as UTF-8.
    /// </summary>
    private static (string Text, MiniScenarioTextEncoding Encoding) Decode(byte[] bytes)
    {
        var (encoding, preambleLength, textEncoding) = SelectEncoding(bytes);
        try
        {
            // GetString does not skip a preamble itself, so the offset and count leave out the
            // mark's length.
            var text = encoding.GetString(bytes, preambleLength, bytes.Length - preambleLength);
            return (text, textEncoding);
        }
        catch (DecoderFallbackException exception)
        {
            throw new MiniScenarioTxtImportException(
                MiniScenarioTxtImportErrorCode.InvalidEncoding,
                "TXT source has an invalid or truncated byte sequence.",
                exception);
        }
    }

    private static (Encoding Encoding, int PreambleLength, MiniScenarioTextEncoding TextEncoding)
        SelectEncoding(ReadOnlySpan<byte> bytes)
    {
        // The UTF-32 checks run first because the UTF-32 little-endian mark FF FE 00 00 begins
        // with the UTF-16 little-endian mark FF FE; in the other order such input would be read as
        // UTF-16 with a leading NUL.
        if (HasPrefix(bytes, new byte[] { 0x00, 0x00, 0xFE, 0xFF }))
        {
            return (
                new UTF32Encoding(bigEndian: true, byteOrderMark: true, throwOnInvalidCharacters: true),
                4,
                MiniScenarioTextEncoding.Utf32BigEndian);
        }

        if (HasPrefix(bytes, new byte[] { 0xFF, 0xFE, 0x00, 0x00 }))
        {
            return (
                new UTF32Encoding(bigEndian: false, byteOrderMark: true, throwOnInvalidCharacters: true),
                4,
                MiniScenarioTextEncoding.Utf32LittleEndian);
        }

        if (HasPrefix(bytes, new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            return (
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true),
                3,
                MiniScenarioTextEncoding.Utf8Bom);
        }

        if (HasPrefix(bytes, new byte[] { 0xFE, 0xFF }))
        {
            return (
                new UnicodeEncoding(bigEndian: true, byteOrderMark: true, throwOnInvalidBytes: true),
                2,
                MiniScenarioTextEncoding.Utf16BigEndian);
        }

        if (HasPrefix(bytes, new byte[] { 0xFF, 0xFE }))
        {
            return (
                new UnicodeEncoding(bigEndian: false, byteOrderMark: true, throwOnInvalidBytes: true),
                2,
                MiniScenarioTextEncoding.Utf16LittleEndian);
        }

        // Without a recognised mark the bytes are read as strict UTF-8 from offset zero, which
        // also covers an empty file.
        return (
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
            0,
            MiniScenarioTextEncoding.Utf8);
    }

    /// <summary>
    /// Returns false whenever the input is shorter than the prefix, so one- or two-byte files fall
    /// through to the later checks.
    /// </summary>
    private static bool HasPrefix(ReadOnlySpan<byte> bytes, ReadOnlySpan<byte> prefix)
        => bytes.StartsWith(prefix);
}
