using CallaVia.Studio.TouchBroker;

namespace CallaVia.Studio.Services.Input;

/// <summary>
/// Stable-port rebinding for board identities.
///
/// An assigned HID interface id that is no longer present is matched against the
/// present interfaces by its '#'-separated segments (all but the instance segment).
/// A single new interface of the same kind replaces the vanished one. Without a
/// unique candidate the assignment stands.
/// </summary>
internal static class BoardDevicePort
{
    private const string PointerPrefix = "winpointer:";

    /// <summary>
    /// Returns false and leaves movedId null when the id is blank, not four segments, still
    /// present, or has zero or several replacements; only a single candidate is reported.
    /// </summary>
    public static bool TryResolveMoved(string assignedId, IReadOnlyCollection<string> presentInterfaces,
        out string movedId)
    {
        movedId = null;
        if (string.IsNullOrWhiteSpace(assignedId))
        {
            return false;
        }

        // A "winpointer:" prefix is stripped before matching and put back on the result, so the
        // caller gets an id in the same form it passed in.
        var pointer = assignedId.StartsWith(PointerPrefix, StringComparison.OrdinalIgnoreCase);
        var pnp = pointer ? assignedId[PointerPrefix.Length..] : assignedId;
        var identity = pnp.Split('#');
        if (identity.Length != 4)
        {
            return false;
        }

        string candidate = null;
        foreach (var present in presentInterfaces)
        {
            // An exact match anywhere in the list wins even if a candidate was already found,
            // because the device never moved.
            if (string.Equals(present, pnp, StringComparison.OrdinalIgnoreCase))
            {
                return false; // the assignment is still connected
            }

            var parts = present.Split('#');
            // Segment 2 is the instance segment that changes with the port; segments 0, 1 and 3
            // must all match, ignoring case.
            if (parts.Length != 4 ||
                !string.Equals(parts[0], identity[0], StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(parts[1], identity[1], StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(parts[3], identity[3], StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (candidate != null)
            {
                // Bails out at once: with two equal boards on new ports there is no way to tell
                // which one was assigned.
                return false; // two replacements: ambiguous, keep disconnected
            }

            candidate = present;
        }

        if (candidate == null)
        {
            return false;
        }

        movedId = pointer ? PointerPrefix + candidate : candidate;
        return true;
    }

    public static IReadOnlyCollection<string> EnumeratePresentHidInterfaces() =>
        HidDeviceMode.EnumerateHidInterfaces();
}
