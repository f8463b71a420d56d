using System.Collections.Immutable;
using System.IO;
using System.Linq;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services;

/// <summary>
/// Owns per-document media segment namespaces and their lifetime. Re-writing the same project stays
/// within this context; storage is released only when the document or application session closes.
/// The creator should retain close/dispose responsibility (for example by adopting it in the session).
/// </summary>
public sealed class ProjectStorageContext : IDisposable, IAsyncDisposable
{
    private const int MaximumPreservedResourceCount = 10_000;
    private const int MaximumPreservedResourcePathDepth = 16;
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private readonly CancellationToken _lifetimeToken;
    private readonly Lock _storageReleaseGate = new();
    private readonly Action? _releaseOwnedStorage;
    private Task? _storageReleaseTask;
    private bool _releaseNamespace, _storageCleanupConfirmed;
    private int _isClosed;
    private long _generation;
    private AggregateException? _storageReleaseError;
    private ImmutableDictionary<string, string?> _preservedOpaqueResources =
        ImmutableDictionary<string, string?>.Empty.WithComparers(StringComparer.Ordinal);

    /// <summary>Initializes a document storage namespace.</summary>
    /// <param name="sessionId">Stable session identifier.</param>
    /// <param name="presentationId">Stable presentation identifier.</param>
    /// <param name="resourceBasePath">Owned import directory for this session.</param>
    /// <param name="resourceManager">Resource manager to retire on close.</param>
    /// <param name="autoSaveManager">Optional auto-save lifecycle partition.</param>
    /// <param name="releaseOwnedStorage">Optional callback that removes owned storage on close.</param>
    public ProjectStorageContext(
        Guid sessionId,
        string presentationId,
        string resourceBasePath,
        IResourceManager resourceManager,
        IAutoSaveManager? autoSaveManager = null,
        Action? releaseOwnedStorage = null)
    {
        // Guid.Empty is rejected because the session id tags every lifecycle timing record and
        // must tell sessions apart.
        if (sessionId == Guid.Empty) throw new ArgumentException("Session id must not be empty.", nameof(sessionId));
        ArgumentException.ThrowIfNullOrWhiteSpace(presentationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(resourceBasePath);
        ArgumentNullException.ThrowIfNull(resourceManager);

        SessionId = sessionId;
        PresentationId = presentationId;
        // The base path is made absolute once, so a later change of working directory cannot move
        // the namespace.
        ResourceBasePath = Path.GetFullPath(resourceBasePath);
        ResourceManager = resourceManager;
        // Without a supplied manager each context gets its own auto-save partition rather than a
        // shared one.
        AutoSaveManager = autoSaveManager ?? new AutoSaveManager();
        _releaseOwnedStorage = releaseOwnedStorage;
        _lifetimeToken = _lifetimeCancellation.Token;
    }

    /// <summary>Stable session identifier.</summary>
    public Guid SessionId { get; }
    /// <summary>Stable presentation identifier.</summary>
    public string PresentationId { get; }
    /// <summary>Absolute host-owned import directory.</summary>
    public string ResourceBasePath { get; }
    /// <summary>Document-local resource lifecycle owner.</summary>
    public IResourceManager ResourceManager { get; }
    /// <summary>Document-local auto-save lifecycle owner.</summary>
    public IAutoSaveManager AutoSaveManager { get; }
    /// <summary>Whether terminal disposal has started.</summary>
    public bool IsClosed => Volatile.Read(ref _isClosed) != 0;
    /// <summary>Monotonic disposal marker. Reopening a namespace never changes it.</summary>
    public long Generation => Interlocked.Read(ref _generation);
    /// <summary>Cancels after terminal disposal is selected and before owned storage is removed.</summary>
    public CancellationToken LifetimeToken => _lifetimeToken;

    /// <summary>Most recent owned-storage release failure, or <see langword="null"/>.</summary>
    public AggregateException? StorageReleaseError => Volatile.Read(ref _storageReleaseError);
    /// <summary>Whether owned storage release has been confirmed.</summary>
    internal bool StorageCleanupConfirmed
    {
        get
        {
            // The flag is written by the release worker under this same gate, so reads need no
            // other ordering.
            using (_storageReleaseGate.EnterScope()) return _storageCleanupConfirmed;
        }
    }

    /// <summary>
    /// Reapplied immutable inventory of explicitly preserved opaque import bytes. Callers must treat
    /// every value as an untrusted relative archive resource path until safely canonicalized.
    /// </summary>
    public IReadOnlyList<string> PreservedOpaqueResourcePaths =>
        Volatile.Read(ref _preservedOpaqueResources).Keys.OrderBy(path => path, StringComparer.Ordinal).ToArray();
    /// <summary>Ordinal-normalized preserved paths to proven OOXML media types; null means unknown.</summary>
    internal IReadOnlyDictionary<string, string?> PreservedOpaqueResourceMediaTypes =>
        Volatile.Read(ref _preservedOpaqueResources);

    /// <summary>Replaces the exact preserved-resource inventory used for atomic project writes.</summary>
    internal void SetPreservedOpaqueResourcePaths(
        IEnumerable<string> paths,
        IReadOnlyDictionary<string, string?>? mediaTypes = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Media types already recorded carry over for paths that are kept, unless the caller
        // supplies a new type for that path.
        var previous = Volatile.Read(ref _preservedOpaqueResources);
        var builder = ImmutableDictionary.CreateBuilder<string, string?>(StringComparer.Ordinal);
        foreach (var path in paths)
        {
            var normalized = NormalizePreservedResourcePath(path);
            // Duplicate paths after normalization keep their first entry, so "resources\a" and
            // "resources/a" count once toward the limit.
            if (!builder.ContainsKey(normalized))
            {
                string? mediaType = null;
                if (mediaTypes is null || !mediaTypes.TryGetValue(normalized, out mediaType))
                    previous.TryGetValue(normalized, out mediaType);
                builder.Add(normalized, mediaType);
                // The limit is checked as entries are added, so an oversized input fails before
                // the whole sequence is read; the previous inventory is left unchanged on failure.
                if (builder.Count > MaximumPreservedResourceCount)
                    throw new InvalidDataException("Opaque resource inventory exceeds the entry limit.");
            }
        }
        // The whole inventory is swapped at once, so readers see either the old set or the new one
        // and never a mix.
        Interlocked.Exchange(ref _preservedOpaqueResources, builder.ToImmutable());
    }

    private static string NormalizePreservedResourcePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var value = path.Replace('\\', '/');
        // The rooted check runs on the raw path so drive-letter forms are caught before slashes
        // are rewritten; every accepted path begins with "resources/".
        if (Path.IsPathRooted(path) || value[0] == '/' || value.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
            !value.StartsWith("resources/", StringComparison.Ordinal))
            throw new InvalidDataException("Opaque resource path must be relative to the owned resources directory.");
        var segments = value.Split('/');
        // A depth of 16 segments includes the leading "resources" segment; empty segments reject
        // doubled or trailing slashes.
        if (segments.Length > MaximumPreservedResourcePathDepth ||
            segments.Any(segment => string.IsNullOrEmpty(segment) || segment is "." or ".."))
            throw new InvalidDataException("Opaque resource path is not a canonical archive path.");
        return value;
    }

    /// <summary>Rejects reuse after domain or service disposal.</summary>
    public void ThrowIfClosed() => ObjectDisposedException.ThrowIf(IsClosed, this);

    /// <inheritdoc />
    public void Dispose() => DisposeNonFatal(true);
    /// <inheritdoc />
    public ValueTask DisposeAsync() => new(DisposeCore(true, true));

    /// <summary>Closes a stale document without deleting storage now owned by a successor.</summary>
    public void DisposePreservingOwnedStorage() => DisposeNonFatal(false);

    private void DisposeNonFatal(bool releaseOwnedStorage)
    {
        try
        {
            // Blocks until release finishes, since synchronous disposal always releases inline
            // rather than in the background.
            DisposeCore(releaseOwnedStorage).GetAwaiter().GetResult();
        }
        catch (AggregateException) when (StorageReleaseError is not null)
        {
            // The synchronous Dispose contract cannot throw after its failure has been observed.
        }
    }

    private Task DisposeCore(bool releaseOwnedStorage, bool releaseInBackground = false)
    {
        List<Exception>? errors;
        TaskCompletionSource completion;
        bool selectedTerminalDisposal;
        DocumentLifecycleTiming timing;

        using (_storageReleaseGate.EnterScope())
        {
            var active = _storageReleaseTask;
            // While a release is running, async callers join it and sync callers return at once
            // instead of blocking on a task that may be their own.
            if (active is not null && !active.IsCompleted)
                return releaseInBackground ? active : Task.CompletedTask;
            // After a confirmed release, later dispose calls are no-ops; after a failed release, a
            // new call retries it.
            if (_storageCleanupConfirmed) return Task.CompletedTask;
            // Only the first caller chooses whether owned storage is removed; a retry after
            // failure keeps that first choice.
            selectedTerminalDisposal = Interlocked.Exchange(ref _isClosed, 1) == 0;
            if (selectedTerminalDisposal)
            {
                _releaseNamespace = releaseOwnedStorage;
                // The generation rises once per terminal close, so holders of an old value can
                // detect that the context was closed.
                Interlocked.Increment(ref _generation);
            }
            // Continuations run asynchronously so awaiting code never runs inside ReleaseStorage
            // while it finishes.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _storageReleaseTask = completion.Task;
        }

        timing = new DocumentLifecycleTiming(SessionId, "storage-close");
        try
        {
            errors = null;
            if (selectedTerminalDisposal)
            {
                // Cancellation comes before storage removal so lifetime-bound work stops before
                // its files disappear.
                try { _lifetimeCancellation.Cancel(); } catch (Exception exception) { (errors ??= []).Add(exception); }
                try { _lifetimeCancellation.Dispose(); } catch (Exception exception) { (errors ??= []).Add(exception); }
            }

            // Asynchronous disposal returns control to the caller and moves the slow owned-storage
            // cleanup to a background release worker.
            if (releaseInBackground && _releaseOwnedStorage is not null)
            {
                // Errors from cancellation are passed to the worker so they end up in the same
                // aggregate as release failures.
                _ = Task.Run(() => ReleaseStorage(errors, completion));
                return completion.Task;
            }

            ReleaseStorage(errors, completion);
            return completion.Task;
        }
        finally
        {
            timing?.Dispose();
        }
    }

    private void ReleaseStorage(List<Exception>? errors, TaskCompletionSource completion)
    {
        using var _ = new DocumentLifecycleTiming(SessionId, "storage-release");
        try
        {
            try
            {
                // Storage counts as released even when no callback is set or the namespace was
                // preserved for a successor.
                if (_releaseNamespace) _releaseOwnedStorage?.Invoke();
                using (_storageReleaseGate.EnterScope()) _storageCleanupConfirmed = true;
            }
            catch (Exception exception) { (errors ??= []).Add(exception); }

            if (errors is not null)
                foreach (var error in errors) DiagnosticsLogger.Error(@"ProjectStorageContext", error);
        }
        finally
        {
            // The recorded error is always replaced by the latest attempt's outcome, so a
            // successful retry clears it.
            if (errors is { Count: > 0 })
            {
                var aggregate = new AggregateException("Document storage cleanup failed.", errors);
                Volatile.Write(ref _storageReleaseError, aggregate);
                completion.TrySetException(aggregate);
            }
            else
            {
                Volatile.Write(ref _storageReleaseError, null);
                completion.TrySetResult();
            }
        }
    }
}
