namespace CallaVia.Studio.Services.LightControl;

/// <summary>
/// Refuses a second command to the same endpoint within the cooldown, so repeated presses do not
/// flood a relay.
/// </summary>
internal sealed class LightCommandCooldown(TimeSpan? interval = null)
{
    private readonly TimeSpan _interval = interval ?? TimeSpan.FromMilliseconds(500);
    private readonly Dictionary<string, TimeSpan> _last = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();

    internal bool TryAcquire(string endpoint, TimeSpan now)
    {
        lock (_gate)
        {
            if (_last.TryGetValue(endpoint, out var last) && now - last < _interval) return false;
            _last[endpoint] = now;
            return true;
        }
    }
}
