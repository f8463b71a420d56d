/*
 * Defines one observation of a platform pointer, with its kind, device identity, screen position,
 * timestamp and primary and eraser flags, and the provider interface that yields them for a raw
 * pointer id.
 */
using Avalonia;
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Services.Input;

internal readonly record struct PlatformPointerObservation(
    ScenePointerKind PointerKind,
    PhysicalPointerDeviceIdentity Identity,
    Point ScreenPosition,
    ulong Timestamp,
    bool IsPrimary,
    bool IsEraser = false);

internal interface IPlatformPointerDeviceIdentityProvider
{
    bool TryObserve(long rawPointerId, out PlatformPointerObservation observation);

    /// <summary>
    /// Appends the observations for a raw pointer; by default only the current one.
    /// </summary>
    bool TryObserveHistory(long rawPointerId, List<PlatformPointerObservation> observations)
    {
        // Without an override a provider yields at most one entry, and leaves the list untouched
        // when the pointer cannot be observed.
        if (!TryObserve(rawPointerId, out var observation))
        {
            return false;
        }

        observations.Add(observation);
        return true;
    }
}
