/*
 * Holds at most one pixel-probe registration: registering while one exists throws, and a
 * registration removes itself when its teardown finishes. Current is read through a volatile read
 * without the lock, so hooks see the latest registration.
 */
using System;
using System.Threading;

namespace CallaVia.Studio.Engine.Windows.Diagnostics;

/// <summary>
/// Preview pixel-probe registry holding at most one registration.
/// </summary>
internal sealed class PreviewPixelProbeRegistry
{
    private readonly System.Threading.Lock _gate = new();
    private PreviewPixelProbeRegistration? _current;

    internal PreviewPixelProbeRegistration? Current =>
        Volatile.Read(ref _current);

    internal PreviewPixelProbeRegistration Register(IPreviewPixelProbe probe)
    {
        ArgumentNullException.ThrowIfNull(probe);
        lock (_gate)
        {
            if (_current is not null)
            {
                throw new InvalidOperationException(
                    "A preview pixel probe is already registered; close, drain " +
                    "and dispose its exact registration before replacement.");
            }

            var registration = new PreviewPixelProbeRegistration(this, probe);
            Volatile.Write(ref _current, registration);
            return registration;
        }
    }

    internal void Remove(PreviewPixelProbeRegistration registration)
    {
        lock (_gate)
        {
            // Only the exact instance is cleared, so a stale registration cannot remove a newer
            // one.
            if (ReferenceEquals(_current, registration))
            {
                Volatile.Write(ref _current, null);
            }
        }
    }
}
