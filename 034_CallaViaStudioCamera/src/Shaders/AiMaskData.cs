/*
 * Carries one published AI matte and the read lease that pins it. AiMaskFrameStore builds each
 * AiMaskData around its own pooled slot buffer and hands it out inside an AiMaskReadLease. The
 * lease's identity lets the store match each Dispose to exactly one admitted read of one slot
 * generation. Until that Dispose the store neither rewrites nor returns the buffer, so readers
 * must finish with MaskPixels first.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Shaders
{
    /// <summary>
    /// Immutable AI matte payload. MaskVersion and SourceFrameVersion are 64-bit.
    /// </summary>
    public readonly record struct AiMaskData
    {
        /// <summary>
        /// Internal, so only the store creates instances. It passes its slot buffer itself, not a
        /// copy, so MaskPixels aliases storage that is reused once the lease ends.
        /// </summary>
        internal AiMaskData(
            byte[] maskPixels,
            int maskWidth,
            int maskHeight,
            long maskVersion,
            long sourceFrameVersion,
            int backgroundFillMode,
            byte bgR,
            byte bgG,
            byte bgB,
            byte bgA,
            float bgBlurStrength,
            float maskThreshold,
            float edgeSharpness,
            VideoRotation rotation)
        {
            MaskPixels = maskPixels;
            MaskWidth = maskWidth;
            MaskHeight = maskHeight;
            MaskVersion = maskVersion;
            SourceFrameVersion = sourceFrameVersion;
            BackgroundFillMode = backgroundFillMode;
            BgR = bgR;
            BgG = bgG;
            BgB = bgB;
            BgA = bgA;
            BgBlurStrength = bgBlurStrength;
            MaskThreshold = maskThreshold;
            EdgeSharpness = edgeSharpness;
            Rotation = rotation;
        }

        /// <summary>
        /// A pooled array that can be longer than MaskWidth * MaskHeight; only that many leading
        /// bytes hold the mask.
        /// </summary>
        public byte[] MaskPixels { get; }

        public int MaskWidth { get; }

        public int MaskHeight { get; }

        public long MaskVersion { get; }

        public long SourceFrameVersion { get; }

        public int BackgroundFillMode { get; }

        public byte BgR { get; }

        public byte BgG { get; }

        public byte BgB { get; }

        public byte BgA { get; }

        public float BgBlurStrength { get; }

        public float MaskThreshold { get; }

        public float EdgeSharpness { get; }

        public VideoRotation Rotation { get; }
    }

    /// <summary>
    /// Read token for a published AI matte. Its data and backing slot
    /// remain stable until Dispose is called for this exact read.
    /// </summary>
    public ref struct AiMaskReadLease
    {
        private IAiMaskLeaseOwner? _owner;
        private readonly AiMaskLeaseIdentity _identity;

        internal AiMaskReadLease(AiMaskData data, IAiMaskLeaseOwner owner, AiMaskLeaseIdentity identity)
        {
            Data = data;
            _owner = owner;
            _identity = identity;
        }

        public AiMaskData Data { get; }

        /// <summary>
        /// A key built from the store instance, its generation and the epoch at acquire. Leases
        /// taken from one store within one epoch yield equal keys, even for different slots.
        /// </summary>
        internal (object Store, long OwnerGeneration, long Publication) CacheIdentity =>
            (_owner!, _identity.OwnerGeneration, _identity.PublicationEpoch);

        [System.Diagnostics.Conditional("DEBUG_VERBOSE")]
        private static void TraceCacheIdentity()
        {
            // Intentionally diagnostic-only. Never use debug state as release control flow.
        }

        /// <summary>
        /// Clearing _owner before the callback makes a second Dispose of this copy a no-op. A
        /// default lease has no owner, so disposing it does nothing.
        /// </summary>
        public void Dispose()
        {
            var owner = _owner;
            _owner = null;
            owner?.ReleaseAiMask(in _identity);
        }
    }

    internal interface IAiMaskLeaseOwner
    {
        void ReleaseAiMask(in AiMaskLeaseIdentity identity);
    }

    /// <summary>
    /// AdmissionSlot indexes the store's lease-token table and ResourceSlot its slot array.
    /// ResourceGeneration is the slot's generation when the read was admitted.
    /// </summary>
    internal readonly record struct AiMaskLeaseIdentity(
        long LeaseToken,
        long OwnerGeneration,
        long PublicationEpoch,
        int AdmissionSlot,
        int ResourceSlot,
        long ResourceGeneration);
}
