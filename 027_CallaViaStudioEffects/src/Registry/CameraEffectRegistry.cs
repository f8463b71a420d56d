using System;
using System.Collections.Generic;
using System.Linq;

using CallaVia.Studio.Effects.Abstractions;

namespace CallaVia.Studio.Effects.Registry;

/// <summary>
/// Thread-safe registry of every <see cref="ICameraEffectProvider"/>
/// available on this machine. Callers ask the registry for the best
/// provider that fits the currently-requested capability set.
/// </summary>
/// <remarks>
/// The registry intentionally does NOT probe provider availability on
/// registration. Availability is checked via
/// <see cref="ICameraEffectProvider.ProbeAvailability"/> at select time.
/// </remarks>
public sealed class CameraEffectRegistry
{
    /// <summary>
    /// Order of registration is kept; a replaced entry keeps its original slot.
    /// </summary>
    private readonly List<ICameraEffectProvider> _providers = [];
    private readonly System.Threading.Lock _lock = new();

    /// <summary>
    /// Gets a snapshot of every registered provider, regardless of
    /// availability.
    /// </summary>
    public IReadOnlyList<ICameraEffectProvider> AllProviders
    {
        get
        {
            // Returns a copy so callers can enumerate while other threads register.
            using var _ = _lock.EnterScope();
            return _providers.ToArray();
        }
    }

    /// <summary>
    /// Registers a provider. Re-registering with the same
    /// <see cref="ICameraEffectProvider.Id"/> replaces the existing entry.
    /// </summary>
    public void Register(ICameraEffectProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);

        using var _ = _lock.EnterScope();
        // Id match here uses string ==, which is ordinal, the same as the preferred-id lookup in
        // SelectProvider.
        var existing = _providers.FindIndex(p => p.Id == provider.Id);
        if (existing >= 0)
        {
            _providers[existing] = provider;
            return;
        }

        // A new id goes at the end of the list.
        _providers.Add(provider);
    }

    /// <summary>
    /// Selects the highest-priority provider that satisfies the
    /// <paramref name="required"/> capability flags, accepts
    /// <paramref name="requiredInput"/>, AND is currently
    /// <see cref="CameraEffectStatus.Available"/>. If <paramref name="preferredId"/>
    /// is non-empty, only that provider is considered; the result carries
    /// a diagnostic explaining why it was not selected (not registered,
    /// missing capability, incompatible input, or unavailable together
    /// with its probed status and detail).
    /// </summary>
    /// <remarks>
    /// The capability set is compared with bitwise AND — every capability
    /// the caller requests must be present in the provider.
    /// </remarks>
    public CameraEffectProviderSelection SelectProvider(
        CameraEffectCapabilities required,
        string? preferredId = null,
        FrameSurfaceCapabilities requiredInput = FrameSurfaceCapabilities.None)
    {
        // The lock is held across ProbeAvailability calls, so a slow probe blocks Register and
        // GetById on other threads.
        using var _ = _lock.EnterScope();

        // A null or empty preferredId means automatic selection; a non-empty one never falls back
        // to another provider.
        if (!string.IsNullOrEmpty(preferredId))
        {
            ICameraEffectProvider? preferred = null;
            for (var i = 0; i < _providers.Count; i++)
            {
                if (string.Equals(_providers[i].Id, preferredId, StringComparison.Ordinal))
                {
                    preferred = _providers[i];
                    break;
                }
            }

            if (preferred is null)
            {
                return new CameraEffectProviderSelection(
                    Provider: null,
                    Diagnostic: CameraEffectProviderSelectionDiagnostic.RequestedProviderNotRegistered,
                    Availability: null,
                    Detail: null);
            }

            // required of None always passes, since x & 0 == 0.
            if ((preferred.Capabilities & required) != required)
            {
                return new CameraEffectProviderSelection(
                    Provider: null,
                    Diagnostic: CameraEffectProviderSelectionDiagnostic.RequestedProviderMissingCapability,
                    Availability: null,
                    Detail: null);
            }

            if (!AcceptsInput(preferred, requiredInput))
            {
                return new CameraEffectProviderSelection(
                    Provider: null,
                    Diagnostic: CameraEffectProviderSelectionDiagnostic.RequestedProviderIncompatibleInput,
                    Availability: null,
                    Detail: null);
            }

            // The probe runs only after the static checks pass, so a provider with missing
            // capabilities is never probed.
            var preferredStatus = preferred.ProbeAvailability(out var preferredDetail);
            return preferredStatus == CameraEffectStatus.Available
                ? new CameraEffectProviderSelection(
                    preferred,
                    CameraEffectProviderSelectionDiagnostic.None,
                    preferredStatus,
                    preferredDetail)
                : new CameraEffectProviderSelection(
                    Provider: null,
                    Diagnostic: CameraEffectProviderSelectionDiagnostic.RequestedProviderUnavailable,
                    Availability: preferredStatus,
                    Detail: preferredDetail);
        }

        ICameraEffectProvider? best = null;
        int bestPriority = int.MinValue;
        // These track the highest-priority input-compatible provider whatever its status, so a
        // failed selection can report why the most-wanted provider was unavailable.
        int firstCapabilityMatchPriority = int.MinValue;
        var firstCapabilityMatchStatus = (CameraEffectStatus?)null;
        string? firstCapabilityMatchDetail = null;
        var foundCapabilityMatch = false;
        var foundCompatibleInputProvider = false;
        for (var i = 0; i < _providers.Count; i++)
        {
            var p = _providers[i];
            if ((p.Capabilities & required) != required)
            {
                continue;
            }

            foundCapabilityMatch = true;

            if (!AcceptsInput(p, requiredInput))
            {
                continue;
            }

            foundCompatibleInputProvider = true;

            var status = p.ProbeAvailability(out var detail);
            // Strictly greater keeps the earlier-registered provider on equal priority. Example:
            // priorities 5 (first) and 5 (second) report the first one's status.
            if (p.Priority > firstCapabilityMatchPriority)
            {
                firstCapabilityMatchPriority = p.Priority;
                firstCapabilityMatchStatus = status;
                firstCapabilityMatchDetail = detail;
            }

            if (status != CameraEffectStatus.Available)
            {
                continue;
            }

            // Ties also go to the earlier-registered provider. A provider with Priority
            // int.MinValue can never win, because the comparison is strict.
            if (p.Priority > bestPriority)
            {
                best = p;
                bestPriority = p.Priority;
            }
        }

        // The diagnostics are ordered from broadest to narrowest: capability, then input, then
        // availability.
        if (!foundCapabilityMatch)
        {
            return new CameraEffectProviderSelection(
                Provider: null,
                Diagnostic: CameraEffectProviderSelectionDiagnostic.NoMatchingProvider,
                Availability: null,
                Detail: null);
        }

        if (!foundCompatibleInputProvider)
        {
            return new CameraEffectProviderSelection(
                Provider: null,
                Diagnostic: CameraEffectProviderSelectionDiagnostic.NoCompatibleInputProvider,
                Availability: null,
                Detail: null);
        }

        // On success Detail is null, and the probe detail of the chosen provider is dropped.
        return best is not null
            ? new CameraEffectProviderSelection(
                best,
                CameraEffectProviderSelectionDiagnostic.None,
                CameraEffectStatus.Available,
                null)
            : new CameraEffectProviderSelection(
                Provider: null,
                Diagnostic: CameraEffectProviderSelectionDiagnostic.NoAvailableProvider,
                Availability: firstCapabilityMatchStatus,
                Detail: firstCapabilityMatchDetail);
    }

    private static bool AcceptsInput(ICameraEffectProvider provider, FrameSurfaceCapabilities requiredInput)
    {
        // Input formats need any one overlapping bit, not all of them. Example: requesting
        // CpuBgra|CpuNv12 matches a provider that accepts only CpuNv12.
        return requiredInput == FrameSurfaceCapabilities.None
            || (provider.AcceptedInputs & requiredInput) != 0;
    }

    /// <summary>
    /// Looks up a provider by its
    /// <see cref="ICameraEffectProvider.Id"/>. Returns null when no
    /// registered provider matches.
    /// </summary>
    public ICameraEffectProvider? GetById(string id)
    {
        using var _ = _lock.EnterScope();
        // Returns null for a null id as well, because no registered Id compares equal to null.
        return _providers.FirstOrDefault(p => p.Id == id);
    }
}
