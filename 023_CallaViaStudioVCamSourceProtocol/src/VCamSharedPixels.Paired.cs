using System.Threading;

namespace CallaVia.Studio.VCamSource.Protocol;

/// <summary>
/// Paired publication: the pixels of a slot and that slot's metadata record are written before
/// the slot is published, so a reader that sees the slot also finds its metadata.
/// </summary>
public sealed unsafe partial class VCamSharedPixels
{
    public void WriteFrame(
        nint yPtr,
        int srcStrideY,
        nint uvPtr,
        int srcStrideUV,
        VCamSharedFrameMetadata metadataWriter,
        VCamFrameMetadata metadata,
        bool flipHorizontal,
        long ptsNs)
    {
        ArgumentNullException.ThrowIfNull(metadataWriter);
        if (_disposed || !_ownsMap || _basePtr == null) return;
        if (metadataWriter.Width != Width || metadataWriter.Height != Height)
        {
            throw new ArgumentException("The metadata sidecar describes another frame geometry.", nameof(metadataWriter));
        }
        // The first paired write binds this buffer to one metadata owner for the rest of its life.
        if (_pairedMetadataWriter is not null && !ReferenceEquals(_pairedMetadataWriter, metadataWriter))
        {
            throw new InvalidOperationException("The pixels are already paired with another metadata owner.");
        }
        metadataWriter.ValidateMetadata(metadata);
        if (yPtr == IntPtr.Zero || uvPtr == IntPtr.Zero || srcStrideY < StrideY || srcStrideUV < StrideUV) return;
        _pairedMetadataWriter = metadataWriter;

        int writeSlot = 1 - *(int*)(_basePtr + OffActiveSlot);
        var token = metadataWriter.BeginWrite((VCamFrameSlot)writeSlot);
        long sequence = *(long*)(_basePtr + OffSequence);
        *(long*)(_basePtr + OffSequence) = sequence + 1;
        Thread.MemoryBarrier();
        try
        {
            CopyPixelsToSlot(writeSlot, yPtr, srcStrideY, uvPtr, srcStrideUV, flipHorizontal);
            metadataWriter.CommitWrite(token, metadata);
        }
        catch (Exception ex)
        {
            // The published slot was never touched, so the previous even sequence stays valid.
            *(long*)(_basePtr + OffSequence) = sequence;
            try { metadataWriter.AbortWrite(token); }
            catch (Exception abortEx) { throw new AggregateException(ex, abortEx); }
            throw;
        }

        PublishPixelSlot(writeSlot, sequence, metadata.FrameCounter, ptsNs);
    }

    private void PublishPixelSlot(int slot, long sequence, ulong frameCounter, long ptsNs)
    {
        *(long*)(_basePtr + OffFrameCounter) = (long)frameCounter;
        *(long*)(_basePtr + OffPtsNs) = ptsNs;
        *(long*)(_basePtr + OffHeartbeat) = DateTime.UtcNow.Ticks;
        *(int*)(_basePtr + OffActiveSlot) = slot;
        Thread.MemoryBarrier();
        // Two past the value read before the copy: the next even, stable sequence.
        *(long*)(_basePtr + OffSequence) = sequence + 2;
    }
}
