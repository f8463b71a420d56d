/*
 * Keeps an immutable copy of the latest bitmap and lends it out through counted read leases. Each
 * update copies the caller's bitmap outside the lock. Under the gate it then installs the copy as
 * a new Publication with its own nonzero slot and version, and retires the previous one. A retired
 * publication stays in the slot table while any lease token is recorded on it, and ReleaseFrame
 * disposes it when the last token is removed. Dispose retires everything the same way, so leases
 * taken before disposal stay readable until they are released.
 */
using SkiaSharp;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Providers;

/// <summary>Owns an immutable copy of a static bitmap.</summary>
public sealed class StaticBitmapFrameProvider : ILeasedFrameProvider, IFrameSource, IFrameLeaseOwner, IDisposable
{
    private static long s_providerGeneration;

    /// <summary>
    /// Stamped into every lease identity so that ReleaseFrame ignores identities issued by another
    /// instance.
    /// </summary>
    private readonly long _providerGeneration;
    private readonly Lock _publicationGate = new();
    /// <summary>
    /// Holds the current publication plus retired ones that still have leases out, keyed by slot.
    /// </summary>
    private readonly Dictionary<int, Publication> _publications = new();
    private Publication? _publication;
    /// <summary>
    /// Advanced by every update that gets past the disposed check, including an update with a null
    /// bitmap.
    /// </summary>
    private long _lastFrameVersion;
    private long _nextLeaseToken;
    private int _nextPublicationSlot;
    private bool _disposed;

    /// <summary>Allocates a provider with a unique owner generation.</summary>
    public StaticBitmapFrameProvider()
    {
        _providerGeneration = NextNonZero(ref s_providerGeneration);
    }

    /// <summary>Stores an immutable copy of a bitmap at construction.</summary>
    public StaticBitmapFrameProvider(SKBitmap initialBitmap)
        : this()
    {
        UpdateBitmapCore(initialBitmap);
    }

    /// <summary>Replaces the provider contents with an immutable copy of a bitmap.</summary>
    /// <remarks>The provider never stores or disposes the supplied <paramref name="newBitmap"/>.</remarks>
    public void UpdateBitmap(SKBitmap newBitmap)
    {
        UpdateBitmapCore(newBitmap);
    }

    private void UpdateBitmapCore(SKBitmap newBitmap)
    {
        SKBitmap? immutableBitmap = null;
        SKImage? image = null;
        try
        {
            // A null bitmap yields no publication, so the update clears the content while still
            // taking a new version.
            immutableBitmap = newBitmap?.Copy();
            immutableBitmap?.SetImmutable();
            image = immutableBitmap is null ? null : SKImage.FromBitmap(immutableBitmap);
        }
        catch
        {
            // If copying or wrapping throws, the partial objects are freed before the exception
            // propagates.
            image?.Dispose();
            immutableBitmap?.Dispose();
            throw;
        }

        Publication? previousToDispose = null;
        using (_publicationGate.EnterScope())
        {
            // Disposal can happen while the copy is being made outside the gate; in that case the
            // fresh copy is dropped instead of published.
            if (_disposed)
            {
                image?.Dispose();
                immutableBitmap?.Dispose();
                return;
            }

            var version = NextNonZero(ref _lastFrameVersion);
            Publication? newPublication = null;
            if (immutableBitmap is not null)
            {
                // Slots come from a plain counter that is only touched under the gate.
                var slot = NextNonZero(ref _nextPublicationSlot);
                newPublication = new Publication(slot, immutableBitmap, image, version);
                _publications.Add(slot, newPublication);
            }

            var previous = _publication;
            _publication = newPublication;
            if (previous is not null)
            {
                previous.IsRetired = true;
                if (previous.ActiveLeaseTokens.Count == 0)
                {
                    _publications.Remove(previous.Slot);
                    previousToDispose = previous;
                }
            }
        }

        previousToDispose?.Dispose();
    }

    /// <inheritdoc />
    public bool TryAcquireFrame(out FrameReadLease lease)
    {
        using var scope = _publicationGate.EnterScope();
        var publication = _publication;
        if (_disposed || publication is null || publication.Bitmap.IsNull)
        {
            lease = default;
            return false;
        }

        // Each lease gets a distinct nonzero token recorded on the publication, so several leases
        // can share one publication and each is released separately.
        var leaseToken = NextNonZero(ref _nextLeaseToken);
        publication.ActiveLeaseTokens.Add(leaseToken);
        var frame = publication.Image is not null
            ? new FrameData(publication.Bitmap, publication.Image, 0, default)
            : new FrameData(publication.Bitmap, 0, default);
        lease = FrameReadLease.CreateOwned(
            frame,
            publication.Version,
            owner: this,
            new FrameLeaseIdentity(
                leaseToken,
                _providerGeneration,
                publication.Slot,
                publication.Version));
        return true;
    }

    /// <inheritdoc />
    public void ReleaseFrame(in FrameLeaseIdentity identity)
    {
        Publication? retiredToDispose = null;
        using (_publicationGate.EnterScope())
        {
            // Rejects an identity from another provider, a slot no longer tracked, a slot whose
            // version differs, or a token already removed. A second release of the same lease
            // therefore does nothing.
            if (identity.OwnerGeneration != _providerGeneration ||
                !_publications.TryGetValue(identity.ResourceSlot, out var publication) ||
                publication.Version != identity.ResourceGeneration ||
                !publication.ActiveLeaseTokens.Remove(identity.LeaseToken))
            {
                return;
            }

            // The current publication is never marked retired, so it stays in the table even when
            // its lease count reaches zero.
            if (publication.IsRetired && publication.ActiveLeaseTokens.Count == 0)
            {
                _publications.Remove(publication.Slot);
                retiredToDispose = publication;
            }
        }

        retiredToDispose?.Dispose();
    }

    /// <summary>
    /// Frame version for static content. Before another bitmap is installed, the permanent
    /// initial procedural surface keeps the generation-zero value.
    /// </summary>
    public long FrameVersion
    {
        get
        {
            using var scope = _publicationGate.EnterScope();
            // With no publication, this returns the last version handed out. That is 0 before any
            // update, or 3 after two bitmaps took versions 1 and 2 and a null update took 3.
            return _publication?.Version ?? _lastFrameVersion;
        }
    }

    /// <summary>Static content has no presentation timestamp.</summary>
    public long PresentationTimestampNs => 0L;

    /// <summary>Static content is suitable for synchronous representative export.</summary>
    public FrameTimingMode TimingMode => FrameTimingMode.Sync;

    /// <summary>
    /// Releases all bitmap and image resources.
    /// </summary>
    public void Dispose()
    {
        var toDispose = new List<Publication>();
        using (_publicationGate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            // Clearing the current publication makes later TryAcquireFrame calls fail.
            // ReleaseFrame does not check this flag, so outstanding leases can still be returned.
            _disposed = true;
            _publication = null;
            foreach (var publication in _publications.Values)
            {
                publication.IsRetired = true;
                if (publication.ActiveLeaseTokens.Count == 0)
                {
                    toDispose.Add(publication);
                }
            }

            // Removal runs as a second pass because the dictionary cannot change while its values
            // are being enumerated.
            foreach (var publication in toDispose)
            {
                _publications.Remove(publication.Slot);
            }
        }

        foreach (var publication in toDispose)
        {
            publication.Dispose();
        }
    }

    private sealed class Publication : IDisposable
    {
        private int _disposed;

        public Publication(int slot, SKBitmap bitmap, SKImage? image, long version)
        {
            Slot = slot;
            Bitmap = bitmap;
            Image = image;
            Version = version;
        }

        public int Slot { get; }
        public SKBitmap Bitmap { get; }
        public SKImage? Image { get; }
        public long Version { get; }
        public bool IsRetired { get; set; }
        public HashSet<long> ActiveLeaseTokens { get; } = [];

        public void Dispose()
        {
            // The exchange turns any second Dispose into a no-op.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            Image?.Dispose();
            Bitmap.Dispose();
        }
    }

    private static long NextNonZero(ref long value)
    {
        var next = Interlocked.Increment(ref value);
        // Skips zero when the counter wraps, so tokens, versions and generations are never zero.
        if (next == 0)
        {
            next = Interlocked.Increment(ref value);
        }

        return next;
    }

    private static int NextNonZero(ref int value)
    {
        // Not atomic; its only caller runs under the publication gate.
        var next = ++value;
        if (next == 0)
        {
            next = ++value;
        }

        return next;
    }

    void IFrameLeaseOwner.ReleaseFrame(in FrameLeaseIdentity identity)
    {
        // Interface calls land here and are forwarded to the public method.
        ReleaseFrame(in identity);
    }
}
