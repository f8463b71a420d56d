using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Audio;

/// <summary>Process generation used to bind remembered application audio across PID reuse.</summary>
public readonly record struct ApplicationAudioProcessLifetime(
    int ProcessId,
    long CreationTimeUtcTicks);

/// <summary>One application-specific loopback target plus verified lineage and an explicit system-audio overlap policy.</summary>
public sealed record ApplicationAudioTarget(
    string ExecutablePath,
    string Name,
    ApplicationAudioAvailability Availability,
    int ProcessId = 0,
    long CreationTimeUtcTicks = 0)
{
    /// <summary>Verified lineage evidence rooted at the observed parent.</summary>
    public IReadOnlyList<ApplicationAudioProcessLifetime> Ancestors { get; init; } =
        Array.Empty<ApplicationAudioProcessLifetime>();

    /// <summary>Parent directly observed but fail-closed because its process lifetime cannot be verified.</summary>
    public IReadOnlyList<int> UnverifiedAncestorProcessIds { get; init; } = Array.Empty<int>();

    /// <summary>Verified descendants at the observation snapshot.</summary>
    public IReadOnlyList<ApplicationAudioProcessLifetime> Descendants { get; init; } =
        Array.Empty<ApplicationAudioProcessLifetime>();

    /// <summary>Determines whether two capture targets share a process or a recorded ancestor.</summary>
    public bool OverlapsWith(ApplicationAudioTarget other)
    {
        // A zero or negative process ID means no live process is bound, so such a target never
        // overlaps another.
        if (ProcessId <= 0 || other.ProcessId <= 0)
            return false;

        // Pairing the ID with its creation time keeps a reused PID from matching an unrelated
        // later process.
        var current = new ApplicationAudioProcessLifetime(ProcessId, CreationTimeUtcTicks);
        var comparison = new ApplicationAudioProcessLifetime(other.ProcessId, other.CreationTimeUtcTicks);
        // Verified ancestors must match both ID and creation time, while unverified ancestors
        // match on ID alone, failing closed. Descendants are not consulted here, so overlap is
        // found only from a recorded ancestor on either side.
        return current == comparison
            || Ancestors.Contains(comparison)
            || other.Ancestors.Contains(current)
            || UnverifiedAncestorProcessIds.Contains(other.ProcessId)
            || other.UnverifiedAncestorProcessIds.Contains(ProcessId);
    }

    /// <summary>Persistable capture identity of this application instance.</summary>
    public AudioEndpointIdentity CaptureIdentity =>
        AudioEndpointIdentity.ForApplicationInstance(ExecutablePath, ProcessId, CreationTimeUtcTicks);
}

/// <summary>Application-audio discovery result with available and watched targets.</summary>
public sealed record ApplicationAudioCatalogSnapshot(
    IReadOnlyList<ApplicationAudioTarget> AvailableApplications,
    IReadOnlyList<ApplicationAudioTarget> WatchedApplications,
    IReadOnlyList<string> Diagnostics);
