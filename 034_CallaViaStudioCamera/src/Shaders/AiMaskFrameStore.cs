/*
 * Keeps four mask buffers so a writer can publish new mattes while readers still hold older ones.
 * TryPublish claims an idle slot that is not published, copies the pixels into a pooled buffer and
 * then points _publishedSlot at it. TryAcquireAiMask pins the published slot by raising its reader
 * count and recording a token in a 64-entry admission table; ReleaseAiMask undoes both when the
 * lease is disposed. Clear bumps _publicationEpoch, which invalidates the current mask and any
 * publish started under the old epoch. Dispose marks every slot for retirement, and whichever
 * party leaves a slot last returns its buffer to the pool.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Abstractions = CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Shaders
{
    public sealed class AiMaskFrameStore : Abstractions.IAiMaskSource, IAiMaskLeaseOwner, IDisposable
    {
        /// <summary>
        /// Must stay a power of two, because slot indices wrap with &amp; (SlotCount - 1).
        /// </summary>
        private const int SlotCount = 4;
        /// <summary>
        /// Size of the admission table. While every entry is held, further acquires fail until a
        /// lease is disposed.
        /// </summary>
        private const int MaxConcurrentLeases = 64;
        /// <summary>
        /// Slot.State is 0 when idle, a positive reader count while leased, WriterOwnsSlot while
        /// TryPublish fills it and RetiredSlot once its buffer is returned. As a slot index, -1
        /// means nothing is published.
        /// </summary>
        private const int WriterOwnsSlot = -1;
        private const int RetiredSlot = -2;
        /// <summary>
        /// Shared by all instances, so each store gets a distinct nonzero generation and
        /// ReleaseAiMask can reject identities from another store.
        /// </summary>
        private static long s_nextOwnerGeneration;

        private struct Slot
        {
            public byte[]? Buffer;
            public AiMaskData Data;
            public long ResourceGeneration;
            public long PublicationEpoch;
            public int State;
            /// <summary>
            /// Set by Dispose. It tells whichever party brings State back to 0 to retire the slot.
            /// </summary>
            public int ReturnOnDrain;
        }

        private readonly ArrayPool<byte> _pool;
        private readonly Slot[] _slots = new Slot[SlotCount];
        private long _nextLeaseToken;
        /// <summary>
        /// An entry of 0 is free; a nonzero entry is the token of one live lease.
        /// </summary>
        private readonly long[] _activeLeaseTokens = new long[MaxConcurrentLeases];
        private readonly long _ownerGeneration = NextNonZero(ref s_nextOwnerGeneration);
        /// <summary>
        /// Starts at 1 and grows only through Clear. Publishers must pass the current value.
        /// </summary>
        private long _publicationEpoch = 1;
        private long _nextPublicationVersion;
        private int _publishedSlot = WriterOwnsSlot;
        /// <summary>
        /// Starts at -1 so the first publish scans from slot 0.
        /// </summary>
        private int _nextWriteSlot = WriterOwnsSlot;
        private int _disposed;

        public AiMaskFrameStore(ArrayPool<byte>? pool = null)
        {
            _pool = pool ?? ArrayPool<byte>.Shared;
        }

        public long PublicationEpoch => Volatile.Read(ref _publicationEpoch);

        [SuppressMessage(
            "Meziantou.Analysis",
            "MA0051:Method is too long",
            Justification = "Existing hot-path/native-interop code is preserved unchanged during repository analyzer rollout.")]
        public bool TryPublish(
            long publicationEpoch,
            ReadOnlySpan<byte> maskPixels,
            int width,
            int height,
            long maskVersion,
            long sourceFrameVersion,
            int backgroundFillMode,
            byte bgR, byte bgG, byte bgB, byte bgA,
            float bgBlurStrength,
            float maskThreshold,
            float edgeSharpness,
            VideoRotation rotation)
        {
            // A buffer shorter than width * height is rejected. The long cast keeps the product
            // from overflowing int before the compare.
            if (Volatile.Read(ref _disposed) != 0 || width <= 0 || height <= 0
                || sourceFrameVersion <= 0 || (long)width * height > maskPixels.Length)
            {
                return false;
            }

            // A caller that read PublicationEpoch before a Clear cannot publish its now-stale
            // mask.
            if (publicationEpoch != Volatile.Read(ref _publicationEpoch))
            {
                return false;
            }

            int size = checked(width * height);
            int blocked = Volatile.Read(ref _publishedSlot);
            // The scan starts after the last written slot and rotates writes over the free slots.
            // For example, with last written 1 and published 2 the order is 2 (skipped), 3, 0, 1.
            int start = (_nextWriteSlot + 1) & (SlotCount - 1);
            for (int step = 0; step < SlotCount; step++)
            {
                int i = (start + step) & (SlotCount - 1);
                if (i == blocked)
                {
                    continue;
                }

                ref var slot = ref _slots[i];
                // Only a slot at State 0 can be claimed: one with no readers that is not retired.
                // Leased or retiring slots are skipped.
                if (Interlocked.CompareExchange(ref slot.State, WriterOwnsSlot, 0) != 0)
                {
                    continue;
                }

                // Set once State is handed back to 0. Until then, finally resets State for early
                // returns and exceptions while the writer still owns the slot.
                bool writerOwned = false;
                try
                {
                    if (Volatile.Read(ref _disposed) != 0)
                    {
                        return false;
                    }

                    EnsureCapacity(ref slot, size);
                    maskPixels[..size].CopyTo(slot.Buffer!);
                    // Bumped while the writer owns the slot; claiming needed zero readers, so no
                    // live lease refers to the old generation.
                    long resourceGeneration = NextNonZero(ref slot.ResourceGeneration);
                    // A store-wide counter, so each publish gets a distinct nonzero version.
                    long publicationVersion = NextNonZero(ref _nextPublicationVersion);
                    slot.Data = new AiMaskData(
                        slot.Buffer!, width, height, publicationVersion, sourceFrameVersion,
                        backgroundFillMode, bgR, bgG, bgB, bgA, bgBlurStrength,
                        maskThreshold, edgeSharpness, rotation);
                    // Acquire compares this with the current epoch, so a slot filled under an
                    // older epoch is never leased.
                    Volatile.Write(ref slot.PublicationEpoch, publicationEpoch);
                    Volatile.Write(ref slot.ResourceGeneration, resourceGeneration);
                    // Validate a publish/dispose race before exposing the still
                    // writer-owned slot. Missing epoch/disposal propagation otherwise
                    // advances _nextWriteSlot and strands its cleanup capability.
                    if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _publicationEpoch) != publicationEpoch)
                    {
                        return false;
                    }

                    // From here readers may enter, so later failure paths retire the slot through
                    // RetireIfIdle rather than through the finally block.
                    Volatile.Write(ref slot.State, 0);
                    writerOwned = true;
                    _nextWriteSlot = i;
                    // If Dispose ran while the writer held the slot, its RetireIfIdle found State
                    // at -1 and failed, so the writer retires the slot here.
                    if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref slot.ReturnOnDrain) != 0)
                    {
                        RetireIfIdle(ref slot);
                        return false;
                    }

                    // The epoch changed after State was released. The slot stays idle with its
                    // stale epoch and is simply not published.
                    if (Volatile.Read(ref _publicationEpoch) != publicationEpoch)
                    {
                        return false;
                    }

                    // An invalidating epoch change before this write stops at
                    // the pre-check above. One racing after that check is
                    // validated below, so a stale mask is never exposed.
                    Volatile.Write(ref _publishedSlot, i);
                    if (Volatile.Read(ref _disposed) == 0 && Volatile.Read(ref slot.ReturnOnDrain) == 0
                        && Volatile.Read(ref _publicationEpoch) == publicationEpoch)
                    {
                        return true;
                    }

                    // Unpublishes only if _publishedSlot still points here. Any other value, such
                    // as the -1 written by Clear or Dispose, is left as it is.
                    Interlocked.CompareExchange(ref _publishedSlot, WriterOwnsSlot, i);
                    if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref slot.ReturnOnDrain) != 0)
                    {
                        RetireIfIdle(ref slot);
                    }

                    return false;
                }
                finally
                {
                    if (!writerOwned)
                    {
                        // A failed pre-publication invalidation must not strand a retiring slot.
                        Volatile.Write(ref slot.State, 0);
                        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref slot.ReturnOnDrain) != 0)
                        {
                            RetireIfIdle(ref slot);
                        }
                    }
                }
            }

            return false;
        }

        public bool TryAcquireAiMask(out AiMaskReadLease lease)
        {
            // A default lease has no owner, so disposing it after a false return does nothing.
            lease = default;
            if (Volatile.Read(ref _disposed) != 0)
            {
                return false;
            }

            // Retries are bounded. Each failed validation rereads _publishedSlot, which may by
            // then name a newer slot.
            for (int attempt = 0; attempt < SlotCount * 2; attempt++)
            {
                int i = Volatile.Read(ref _publishedSlot);
                // The unsigned compare rejects -1 (nothing published) and any other negative value
                // in one test.
                if ((uint)i >= SlotCount)
                {
                    return false;
                }

                ref var slot = ref _slots[i];
                // Fails when the slot is writer-owned or retired, and the loop rereads the
                // published index.
                if (!TryEnterRead(ref slot))
                {
                    continue;
                }

                // Dispose can run after the fast-path check above.
                // Never admit such a read: Dispose's bounded drain can observe the
                // temporarily incremented State and leak its reclaim capability.
                if (Volatile.Read(ref _disposed) != 0)
                {
                    ExitRead(ref slot);
                    return false;
                }

                // Fails when all 64 entries are held. The reader count is then undone and the
                // acquire gives up.
                int leaseSlot = ReserveAdmission(out long leaseToken);
                if (leaseSlot < 0)
                {
                    ExitRead(ref slot);
                    return false;
                }

                // The raised reader count stops TryPublish from claiming this slot, so Data,
                // generation and buffer cannot change under these reads.
                var data = slot.Data;
                long resourceGeneration = Volatile.Read(ref slot.ResourceGeneration);
                long currentEpoch = Volatile.Read(ref _publicationEpoch);
                // Rejects a retired slot (null pixels), a slot never published, or one from an
                // older epoch. Reading _publicationEpoch twice catches a Clear that races with
                // these reads.
                if (data.MaskPixels is null || resourceGeneration == 0
                    || Volatile.Read(ref slot.PublicationEpoch) != currentEpoch
                    || Volatile.Read(ref _publicationEpoch) != currentEpoch)
                {
                    // Clears the entry only if it still holds this token.
                    Interlocked.CompareExchange(ref _activeLeaseTokens[leaseSlot], 0, leaseToken);
                    ExitRead(ref slot);
                    continue;
                }

                var identity = new AiMaskLeaseIdentity(leaseToken, _ownerGeneration,
                    currentEpoch, leaseSlot, i, resourceGeneration);
                lease = new AiMaskReadLease(data, this, identity);
                return true;
            }

            return false;
        }

        public void Clear()
        {
            // Leases already held stay valid; only new acquires, and publishes begun under the old
            // epoch, fail.
            NextNonZero(ref _publicationEpoch);
            Volatile.Write(ref _publishedSlot, WriterOwnsSlot);
        }

        public void Dispose()
        {
            // Only the first caller goes on.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            Volatile.Write(ref _publishedSlot, WriterOwnsSlot);
            // Slots held by readers or a writer fail the CAS in RetireIfIdle. ExitRead or
            // TryPublish retires them later, because ReturnOnDrain is now set.
            for (int i = 0; i < _slots.Length; i++)
            {
                ref var slot = ref _slots[i];
                Volatile.Write(ref slot.ReturnOnDrain, 1);
                RetireIfIdle(ref slot);
            }
        }

        void IAiMaskLeaseOwner.ReleaseAiMask(in AiMaskLeaseIdentity identity)
        {
            // Ignores identities from another store or with indices out of range; the uint casts
            // also reject negative indices.
            if (identity.OwnerGeneration != _ownerGeneration
                || (uint)identity.AdmissionSlot >= (uint)_activeLeaseTokens.Length
                || (uint)identity.ResourceSlot >= (uint)SlotCount)
            {
                return;
            }

            // Swapping the token back to 0 succeeds once per admission. Disposing two copies of
            // one lease therefore lowers the reader count only once.
            if (Interlocked.CompareExchange(ref _activeLeaseTokens[identity.AdmissionSlot],
                    0, identity.LeaseToken) != identity.LeaseToken)
            {
                return;
            }

            ref var slot = ref _slots[identity.ResourceSlot];
            // If the generation differs, the identity does not describe this slot's current
            // contents, and the reader count is left alone.
            if (Volatile.Read(ref slot.ResourceGeneration) != identity.ResourceGeneration)
            {
                return;
            }

            ExitRead(ref slot);
        }

        private void EnsureCapacity(ref Slot slot, int size)
        {
            var old = slot.Buffer;
            // A slot's array only grows. ArrayPool may rent one longer than size, and later
            // publishes of equal or smaller masks reuse it.
            if (old is not null && old.Length >= size)
            {
                return;
            }

            byte[] replacement = _pool.Rent(size);
            slot.Buffer = replacement;
            if (old is not null)
            {
                _pool.Return(old);
            }
        }

        private int ReserveAdmission(out long leaseToken)
        {
            // Tokens are nonzero, so 0 can mark a free entry. A token is used up even when no
            // entry is free.
            leaseToken = NextNonZero(ref _nextLeaseToken);
            for (int i = 0; i < _activeLeaseTokens.Length; i++)
            {
                // The first free entry in a linear scan over all 64 entries wins.
                if (Interlocked.CompareExchange(ref _activeLeaseTokens[i], leaseToken, 0) == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        private static bool TryEnterRead(ref Slot slot)
        {
            while (true)
            {
                int state = Volatile.Read(ref slot.State);
                if (state < 0)
                {
                    return false;
                }

                // Keeps the reader count from overflowing into negative values, which would read
                // as writer-owned or retired.
                if (state == int.MaxValue)
                {
                    return false;
                }

                if (Interlocked.CompareExchange(ref slot.State, state + 1, state) == state)
                {
                    return true;
                }
            }
        }

        private void ExitRead(ref Slot slot)
        {
            // Only the read that drops the count to 0 retires a slot that Dispose has marked.
            if (Interlocked.Decrement(ref slot.State) == 0 && Volatile.Read(ref slot.ReturnOnDrain) != 0)
            {
                RetireIfIdle(ref slot);
            }
        }

        private void RetireIfIdle(ref Slot slot)
        {
            // Succeeds only from State 0, so exactly one caller retires a slot. The slot then
            // stays at RetiredSlot for good, because every claim needs 0.
            if (Interlocked.CompareExchange(ref slot.State, RetiredSlot, 0) != 0)
            {
                return;
            }

            var buffer = Interlocked.Exchange(ref slot.Buffer, null);
            // Clearing Data nulls MaskPixels, which TryAcquireAiMask rejects. The zero epoch also
            // fails its epoch check, since the current epoch is never 0.
            slot.Data = default;
            Volatile.Write(ref slot.PublicationEpoch, 0);
            if (buffer is not null)
            {
                _pool.Return(buffer);
            }
        }

        private static long NextNonZero(ref long value)
        {
            // Skips 0 after wraparound: -1 increments to 0 and then to 1. Zero means none for
            // tokens, generations and epochs.
            long next = Interlocked.Increment(ref value);
            return next == 0 ? Interlocked.Increment(ref value) : next;
        }
    }
}
