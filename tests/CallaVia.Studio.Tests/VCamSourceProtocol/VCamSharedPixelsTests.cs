/*
 * Writes one frame into the shared pixel file and the shared metadata file, then reads both back
 * through separate readers. The pixel reader must return the luma plane followed by the chroma
 * plane, with frame counter 1 and the presentation time given to the writer. The metadata reader
 * is probed on both CPU slots, and exactly one slot must hold the written metadata. Both files
 * live in a temporary directory that is removed afterwards.
 */
using CallaVia.Studio.VCamSource.Protocol;
using Xunit;

namespace CallaVia.Studio.Tests.VCamSourceProtocol;

public sealed class VCamSharedPixelsTests
{
    [Fact]
    public unsafe void PairedFrameReadsBackWithItsMetadata()
    {
        // An 8×4 frame gives a 32-byte luma plane and a 16-byte chroma plane, half the luma size.
        const int width = 8, height = 4;
        var directory = Directory.CreateTempSubdirectory("callavia-vcam-");
        try
        {
            string pixelsPath = Path.Combine(directory.FullName, "pixels_main.bin");
            string framesPath = Path.Combine(directory.FullName, "frames_main.bin");
            var session = Guid.NewGuid();
            // Luma bytes run 0..31 and chroma bytes run 200..215, so the planes cannot be mistaken
            // for each other and a swapped or shifted copy fails the comparison.
            byte[] luma = Enumerable.Range(0, width * height).Select(i => (byte)i).ToArray();
            byte[] chroma = Enumerable.Range(0, width * height / 2).Select(i => (byte)(200 + i)).ToArray();
            var metadata = new VCamFrameMetadata(session, 1, 42, 5_000, 1, new VCamProgramFrameSpan(0, 30, 1, 3, 1));

            // These using declarations are scoped to the try block, so both writers and readers
            // are disposed before the finally block deletes the directory.
            using var metadataWriter = VCamSharedFrameMetadata.CreateWriter(width, height, session, framesPath);
            using var pixelsWriter = VCamSharedPixels.CreateWriter(width, height, pixelsPath);
            fixed (byte* y = luma)
            fixed (byte* uv = chroma)
            {
                // Each stride equals the width, so rows are packed and the expected buffer is the
                // two planes laid end to end.
                pixelsWriter.WriteFrame((nint)y, width, (nint)uv, width, metadataWriter, metadata, false, 5_000);
            }

            using var pixelsReader = VCamSharedPixels.TryOpenReader(pixelsPath);
            Assert.NotNull(pixelsReader);
            var frame = new byte[pixelsReader.PixelsSize];
            fixed (byte* destination = frame)
            {
                Assert.True(pixelsReader.TryReadFrame((nint)destination, frame.Length));
            }
            Assert.Equal([.. luma, .. chroma], frame);
            // The first frame written carries counter 1, and 5_000 is the same value given to
            // WriteFrame as its final argument.
            pixelsReader.ReadLatestFrame(out ulong counter, out long ptsNs);
            Assert.Equal((1UL, 5_000L), (counter, ptsNs));

            using var metadataReader = VCamSharedFrameMetadata.TryOpenReader(width, height, session, framesPath);
            Assert.NotNull(metadataReader);
            // TryRead is called on both slots, and only successful reads are kept. Assert.Single
            // then requires that one write filled exactly one slot.
            var snapshots = new[] { VCamFrameSlot.Cpu0, VCamFrameSlot.Cpu1 }
                .Select(slot => metadataReader.TryRead(slot, out var snapshot) ? snapshot : (VCamSharedFrameMetadata.ReadSnapshot?)null)
                .OfType<VCamSharedFrameMetadata.ReadSnapshot>()
                .ToArray();
            Assert.Equal(metadata, Assert.Single(snapshots).Metadata);
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }
}
