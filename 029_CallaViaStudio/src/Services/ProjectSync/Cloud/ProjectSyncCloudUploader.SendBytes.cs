namespace CallaVia.Studio.Services.ProjectSync.Cloud;

internal sealed partial class ProjectSyncCloudUploader
{
    /// <summary>
    /// Sends the object's bytes from the server's offset to its end, one ticketed chunk at a time,
    /// and returns how many bytes were sent. A new ticket is taken when the current one expires; an
    /// acknowledged offset that does not advance counts as a stall, and too many stalls fail the
    /// upload.
    /// </summary>
    private async Task<long> SendBytesAsync(
        long authorityEpoch,
        ProjectSyncCloudUploadState state,
        ProjectSyncCloudUploadSession session,
        string objectDirectory,
        CancellationToken cancellationToken)
    {
        string path = Path.Combine(objectDirectory, session.Object.Sha256);
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        if (file.Length != session.Object.Length)
            throw new InvalidDataException("Local object length does not match the upload session.");
        ProjectSyncCloudUploadTicket? ticket = null;
        long offset = session.Offset, sent = 0;
        int stalls = 0;
        while (offset < session.Object.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (ticket is null || ticket.ExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(5))
            {
                ticket = await _cloud.GetUploadTicketAsync(session.UploadId, authorityEpoch, state.PrepareOperationId,
                    state.PrepareKind, state.CandidateId, cancellationToken).ConfigureAwait(false);
                offset = Math.Max(offset, ticket.Offset);
                if (offset >= session.Object.Length) break;
            }
            int length = (int)Math.Min(Math.Max(1, ticket.MaxChunkBytes), session.Object.Length - offset);
            var buffer = new byte[length];
            file.Seek(offset, SeekOrigin.Begin);
            await file.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
            using var chunk = new MemoryStream(buffer, writable: false);
            var ack = await _cloud.UploadChunkAsync(ticket, offset, chunk, length, cancellationToken).ConfigureAwait(false);
            if (ack.Offset <= offset || ack.Offset > session.Object.Length)
            {
                if (++stalls >= MaximumStalledMismatches)
                    throw new ProjectSyncCloudProtocolException("Cloud upload offset stopped advancing.");
                ticket = null;
                continue;
            }
            stalls = 0;
            sent += ack.Offset - offset;
            offset = ack.Offset;
        }
        return sent;
    }
}
