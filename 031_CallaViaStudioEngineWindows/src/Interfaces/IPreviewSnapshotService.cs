
/*
 * Offers two cancellable captures: a snapshot built from a request, and PNG bytes at a target
 * size.
 */
namespace CallaVia.Studio.Engine.Windows.Interfaces;

public interface IPreviewSnapshotService
{
    Task<PreviewSnapshot> CaptureSnapshotAsync(PreviewSnapshotRequest request, CancellationToken cancellationToken);

    Task<byte[]> CaptureSnapshotPngAsync(int targetWidth, int targetHeight, CancellationToken cancellationToken);
}
