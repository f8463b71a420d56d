/*
 * Holds the persisted, immutable list of audio buses and checks the whole set on every
 * construction: eight to 32 buses, unique ids, and the Program, Monitor and six recording-track
 * buses always present. Add, replace and remove each return a new configuration built through the
 * same constructor, so an edit that would break these rules throws and the original stays usable.
 * AudioRoutingIds supplies the fixed ids, limits and id builders that both this class and
 * AudioBusDefinition check against.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Audio;

/// <summary>
/// Persisted buses.
/// </summary>
public sealed class AudioRoutingConfiguration
{
    /// <summary>
    /// Used for JSON deserialization. The bus checks in the chained constructor run before the
    /// schema version is compared, and any version other than 1 throws.
    /// </summary>
    [JsonConstructor]
    public AudioRoutingConfiguration(
        IReadOnlyList<AudioBusDefinition> buses,
        int schemaVersion = 1)
        : this((IEnumerable<AudioBusDefinition>)buses)
    {
        if (schemaVersion != SchemaVersion)
        {
            throw new ArgumentOutOfRangeException(nameof(schemaVersion));
        }
    }

    public AudioRoutingConfiguration(IEnumerable<AudioBusDefinition> buses)
    {
        ArgumentNullException.ThrowIfNull(buses);
        var bus = buses.ToArray();
        // Eight is the built-in count (Program, Monitor and six tracks), so at most 24 auxiliary
        // buses fit under the limit of 32.
        if (bus.Length is < 8 or > AudioRoutingIds.MaximumBusCount)
        {
            throw new ArgumentException(
                "Routing requires eight built-in buses and supports at most 32 buses.",
                nameof(buses));
        }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in bus)
        {
            // A null entry throws here, before its Id is read.
            ArgumentNullException.ThrowIfNull(item, "bus");
            if (!ids.Add(item.Id))
            {
                throw new ArgumentException("Duplicate bus identity.", nameof(buses));
            }
        }
        // Ids are already unique, so once these eight are present every further bus must be
        // auxiliary.
        if (!ids.Contains(AudioRoutingIds.Program)
            || !ids.Contains(AudioRoutingIds.Monitor)
            || Enumerable.Range(0, AudioRoutingIds.MaximumTrackCount)
                .Any(i => !ids.Contains(AudioRoutingIds.Track(i))))
        {
            throw new ArgumentException("Built-in buses cannot be removed.", nameof(buses));
        }
        Buses = Array.AsReadOnly(bus);
    }

    public int SchemaVersion => 1;

    public IReadOnlyList<AudioBusDefinition> Buses { get; }

    /// <summary>
    /// Yields exactly the eight built-in buses, which is the minimum the constructor accepts.
    /// Tracks get ids track-0 to track-5 but display names Track 1 to Track 6, and only Monitor has
    /// its limiter turned off.
    /// </summary>
    public static AudioRoutingConfiguration CreateDefault()
    {
        var buses = new List<AudioBusDefinition>
        {
            new(AudioRoutingIds.Program, "Program", AudioBusRole.Program),
            new(AudioRoutingIds.Monitor, "Monitor", AudioBusRole.Monitor, muted: false,
                limiterEnabled: false)
        };
        for (var i = 0; i < AudioRoutingIds.MaximumTrackCount; i++)
        {
            buses.Add(new AudioBusDefinition(AudioRoutingIds.Track(i),
                $"Track {i + 1}", AudioBusRole.RecordingTrack, i));
        }

        return new AudioRoutingConfiguration(buses);
    }

    public AudioBusDefinition? FindBus(string id) =>
        Buses.FirstOrDefault(bus => string.Equals(bus.Id, id, StringComparison.Ordinal));

    public AudioRoutingConfiguration AddBus(AudioBusDefinition bus)
    {
        return new AudioRoutingConfiguration(Buses.Append(bus));
    }

    /// <summary>
    /// The bus keeps its position in the list. Because an id fixes the role, the replacement has
    /// the same role and track index as the bus it replaces.
    /// </summary>
    public AudioRoutingConfiguration ReplaceBus(AudioBusDefinition bus)
    {
        ArgumentNullException.ThrowIfNull(bus);
        if (FindBus(bus.Id) is null)
        {
            throw new ArgumentException("Unknown bus identity.", nameof(bus));
        }
        return new AudioRoutingConfiguration(Buses.Select(existing =>
            string.Equals(existing.Id, bus.Id, StringComparison.Ordinal) ? bus : existing));
    }

    public AudioRoutingConfiguration RemoveBus(string id)
    {
        var bus = FindBus(id);
        // A null or unknown id yields a null role here and throws, and so does any built-in bus.
        if (bus?.Role != AudioBusRole.Auxiliary)
        {
            throw new ArgumentException("Only an existing auxiliary bus can be removed.", nameof(id));
        }
        return new AudioRoutingConfiguration(Buses.Where(bus =>
            !string.Equals(bus.Id, id, StringComparison.Ordinal)));
    }
}

public static class AudioRoutingIds
{
    public const string Program = "program";
    public const string Monitor = "monitor";
    public const int MaximumTrackCount = 6;
    public const int MaximumBusCount = 32;

    public static string Track(int zeroBased)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(zeroBased);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(
            zeroBased, MaximumTrackCount);
        // The guards above leave only 5 for the default arm.
        return zeroBased switch
        {
            0 => "track-0",
            1 => "track-1",
            2 => "track-2",
            3 => "track-3",
            4 => "track-4",
            _ => "track-5"
        };
    }

    /// <summary>
    /// Returns false with index -1 for any id that is not one of the six track ids, including null.
    /// </summary>
    public static bool TryGetTrackIndex(string id, out int index)
    {
        for (var i = 0; i < MaximumTrackCount; i++)
        {
            if (string.Equals(id, Track(i), StringComparison.Ordinal))
            {
                index = i;
                return true;
            }
        }
        index = -1;
        return false;
    }

    public static string ElementSource(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return "elem_" + id;
    }

    public static string CameraSource(string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        return "cam_" + deviceId;
    }

    /// <summary>
    /// Produces the hyphen-less 32-digit format that AudioBusDefinition requires for auxiliary ids.
    /// </summary>
    public static string NewAuxiliaryBus() => Guid.NewGuid().ToString("N");
}
