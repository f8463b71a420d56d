/*
 * Caches one frame source per scene element and builds it from the element's media source when the
 * type registry marks the element Shared. An element whose provider can't be built yet is parked
 * as pending and watched through its ElementChanged event, so a later change can publish the
 * provider. While CPU pixel demand is on, each published provider that supports readback holds a
 * lease. Leases sit in a parallel map keyed by element and are released along with the provider.
 */
using System;
using System.Collections.Generic;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

public sealed class ElementProviderFactory : IDisposable
{
    private readonly Dictionary<SceneElement, IFrameSource> _providers = new();
    /// <summary>
    /// Filled only while _cpuPixelsRequired is true, with at most one lease per element whose
    /// provider supports CPU readback.
    /// </summary>
    private readonly Dictionary<SceneElement, IDisposable> _cpuReadbackLeases = new();
    private readonly HashSet<SceneElement> _pendingElements = new();
    /// <summary>
    /// Detach actions for the ElementChanged handlers installed by RegisterPending; they run when
    /// an element leaves the pending state, or on Clear.
    /// </summary>
    private readonly Dictionary<SceneElement, Action> _pendingUnsubscribers = new();
    private bool _cpuPixelsRequired;
    private bool _disposed;

    public IFrameSource? GetProvider(SceneElement element)
    {
        if (_providers.TryGetValue(element, out var provider))
        {
            return provider;
        }

        // A pending element is not retried here; it waits for its ElementChanged handler or for an
        // explicit EnsureProvider or RefreshProvider call.
        if (_pendingElements.Contains(element))
            return null;

        var descriptor = ElementTypeRegistry.Instance.GetProviderKind(element.Type);
        if (descriptor == ProviderKind.None) return null;

        return EnsureProvider(element);
    }

    /// <summary>
    /// Unlike GetProvider, this tries creation again even for a pending element; a failed attempt
    /// leaves it pending, because RegisterPending ignores the repeat.
    /// </summary>
    public IFrameSource? EnsureProvider(SceneElement element)
    {
        if (_providers.TryGetValue(element, out var provider))
            return provider;

        var descriptor = ElementTypeRegistry.Instance.GetProviderKind(element.Type);
        if (descriptor == ProviderKind.None)
            return null;

        var factory = CreateProvider(element);
        if (factory is null)
        {
            RegisterPending(element);
            return null;
        }

        PublishProvider(element, factory);
        return factory;
    }

    public void RemoveProvider(SceneElement element)
    {
        // The lease is disposed before the provider leaves the map, so no lease outlives its
        // provider entry.
        ReleaseCpuLease(element);
        _providers.Remove(element);
        CleanupPending(element);
    }

    public void Clear()
    {
        // ReleaseAllCpuLeases empties the lease map even when a dispose fails, and then throws.
        ReleaseAllCpuLeases();
        foreach (var unsub in _pendingUnsubscribers.Values)
            unsub();
        _pendingElements.Clear();
        _pendingUnsubscribers.Clear();
        _providers.Clear();
    }

    private void RegisterPending(SceneElement element)
    {
        if (_pendingElements.Contains(element)) return;
        _pendingElements.Add(element);
        // The kind is read once and captured by the handler, so the filter below uses the kind the
        // element had when it became pending.
        var kind = ElementTypeRegistry.Instance.GetProviderKind(element.Type);
        element.ElementChanged += elementChangedHandler;
        _pendingUnsubscribers[element] = () => element.ElementChanged -= elementChangedHandler;

        void elementChangedHandler(SceneElement el, string prop)
        {
            // A Shared provider comes only from MediaSource, so other property changes are
            // ignored; any other kind retries on every change.
            if (kind == ProviderKind.Shared && prop != nameof(SceneElement.MediaSource))
                return;
            TryResolvePending(element);
        }
    }

    private void TryResolvePending(SceneElement element)
    {
        if (!_pendingElements.Contains(element)) return;
        // EnsureProvider can publish without leaving the pending set, so this check stops a
        // duplicate key in PublishProvider's Add.
        if (_providers.ContainsKey(element)) return;

        var factory = CreateProvider(element);
        if (factory is null) return;

        PublishProvider(element, factory);
        CleanupPending(element);
    }

    public void SetCpuPixelDemand(bool required)
    {
        // An unchanged value returns before the disposed check, so SetCpuPixelDemand(false) after
        // Dispose does nothing, while true throws.
        if (_cpuPixelsRequired == required)
            return;
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!required)
        {
            // The flag drops before the release, so it stays false even if ReleaseAllCpuLeases
            // throws.
            _cpuPixelsRequired = false;
            ReleaseAllCpuLeases();
            return;
        }

        // Leases are gathered locally and copied into _cpuReadbackLeases only after every
        // acquisition succeeded; if one throws, those already acquired are disposed and the flag
        // stays false.
        var acquired = new Dictionary<SceneElement, IDisposable>();
        try
        {
            foreach (var (element, provider) in _providers)
            {
                if (provider is ICpuReadbackDemandProvider demand)
                    acquired.Add(element, demand.AcquireCpuReadbackLease());
            }

            foreach (var (element, lease) in acquired)
                _cpuReadbackLeases.Add(element, lease);
            _cpuPixelsRequired = true;
        }
        catch
        {
            foreach (var lease in acquired.Values)
                lease.Dispose();
            throw;
        }
    }

    public void RefreshProvider(SceneElement element)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The replacement is built before the old entry is removed; if it is the instance already
        // published, the provider and its lease stay untouched.
        var replacement = CreateProvider(element);
        if (_providers.TryGetValue(element, out var existing) && ReferenceEquals(existing, replacement))
            return;
        RemoveProvider(element);
        if (replacement is null)
        {
            RegisterPending(element);
            return;
        }

        try
        {
            PublishProvider(element, replacement);
        }
        catch
        {
            // A failed publish leaves the element pending, so a later ElementChanged can retry it.
            RegisterPending(element);
            throw;
        }
    }

    private void PublishProvider(
        SceneElement element,
        IFrameSource provider)
    {
        IDisposable? lease = null;
        try
        {
            // The lease is acquired before either map changes, so a failing acquisition adds
            // nothing; providers published while demand is on get the same lease SetCpuPixelDemand
            // gave earlier ones.
            if (_cpuPixelsRequired &&
                provider is ICpuReadbackDemandProvider demand)
            {
                lease = demand.AcquireCpuReadbackLease();
            }

            _providers.Add(element, provider);
            if (lease is not null)
                _cpuReadbackLeases.Add(element, lease);
        }
        catch
        {
            lease?.Dispose();
            throw;
        }
    }

    private void ReleaseCpuLease(SceneElement element)
    {
        if (_cpuReadbackLeases.Remove(element, out var lease))
            lease.Dispose();
    }

    private void ReleaseAllCpuLeases()
    {
        Exception? firstException = null;
        // Every lease is disposed even when one throws; only the first exception is kept, as the
        // inner exception.
        foreach (var lease in _cpuReadbackLeases.Values)
        {
            try
            {
                lease.Dispose();
            }
            catch (Exception ex)
            {
                firstException ??= ex;
            }
        }
        _cpuReadbackLeases.Clear();
        if (firstException is not null)
        {
            throw new InvalidOperationException(
                "Failed to release one or more CPU readback leases.",
                firstException);
        }
    }

    private void CleanupPending(SceneElement element)
    {
        _pendingElements.Remove(element);
        if (_pendingUnsubscribers.Remove(element, out var unsub))
            unsub();
    }

    private static IFrameSource? CreateProvider(SceneElement element)
    {
        // Only the Shared kind can yield a provider; any other kind returns null, which callers
        // treat as pending.
        var kind = ElementTypeRegistry.Instance.GetProviderKind(element.Type);
        if (kind == ProviderKind.Shared)
            return ReadSharedProvider(element);
        return null;
    }

    private static IFrameSource? ReadSharedProvider(SceneElement element)
    {
        // Null when MediaSource is not an IMediaSource or its VideoProvider is null.
        return (element.MediaSource as IMediaSource)?.VideoProvider;
    }

    public void Dispose()
    {
        // Repeated Dispose calls return here, so Clear runs once.
        if (_disposed)
            return;
        _disposed = true;
        _cpuPixelsRequired = false;
        Clear();
    }
}
