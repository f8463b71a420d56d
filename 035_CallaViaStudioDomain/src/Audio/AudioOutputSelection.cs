using System;

namespace CallaVia.Studio.Domain.Audio;

/// <summary>
/// Project-owned output selection. It references a bus id without coupling
/// the project contract to a runtime rendering target or graph node type.
/// </summary>
public sealed record AudioOutputSelection
{
    public static AudioOutputSelection Program { get; } = new("program");

    public AudioOutputSelection(string busId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(busId);
        // The monitor bus is rejected here, so no selection can ever name it; the match is
        // ordinal, so "Monitor" is accepted.
        if (string.Equals(busId, "monitor", StringComparison.Ordinal))
            throw new ArgumentException("The monitor bus is local-only and cannot feed an output encoder.", nameof(busId));

        BusId = busId;
    }

    public string BusId { get; }

    public void ValidateAgainst(AudioRoutingConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Construction cannot check the bus exists, so callers must validate against the active
        // configuration before use.
        if (configuration.FindBus(BusId) is null)
            throw new InvalidOperationException($"Audio output bus '{BusId}' is not present in the active routing configuration.");
    }
}
