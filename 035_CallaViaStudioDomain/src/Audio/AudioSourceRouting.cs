/*
 * Holds a source's audio sends and its monitoring mode as an immutable value. Every change builds
 * a new instance through the validating constructor. Legacy helpers convert a byte track mask to
 * and from sends on the "program" bus and the per-track buses named by AudioRoutingIds. A mode
 * other than Off adds a "monitor" send. The property-bag methods map routing to and from plain
 * dictionaries and lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Audio;

public sealed class AudioSourceRouting
{
    /// <summary>
    /// The cast selects the IEnumerable overload below, so this constructor delegates rather than
    /// calling itself.
    /// </summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public AudioSourceRouting(
        IReadOnlyList<AudioSend> sends,
        AudioMonitoring monitoringMode = AudioMonitoring.Off)
        : this((IEnumerable<AudioSend>)sends, monitoringMode)
    {
    }

    /// <summary>
    /// Rejects a null sequence or element, more than 32 sends, an undefined monitoring mode, and
    /// two sends with the same BusId under ordinal comparison. The input order is kept.
    /// </summary>
    public AudioSourceRouting(
        IEnumerable<AudioSend> sends,
        AudioMonitoring monitoringMode = AudioMonitoring.Off)
    {
        ArgumentNullException.ThrowIfNull(sends);
        if (!Enum.IsDefined(monitoringMode))
            throw new ArgumentOutOfRangeException(nameof(monitoringMode));

        var ordered = sends.ToArray();
        if (ordered.Length > 32)
            throw new ArgumentException("Too many sends.", nameof(sends));

        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var send in ordered)
        {
            ArgumentNullException.ThrowIfNull(send);
            if (!ids.Add(send.BusId)) throw new ArgumentException("Duplicate send destination.", nameof(sends));
        }

        Sends = Array.AsReadOnly(ordered);
        MonitoringMode = monitoringMode;
    }

    public IReadOnlyList<AudioSend> Sends { get; }
    public AudioMonitoring MonitoringMode { get; }

    /// <summary>
    /// Mask 1 gives a program send and a send for track 0, with monitoring off.
    /// </summary>
    public static AudioSourceRouting CreateDefault()
        => FromLegacy(1, AudioMonitoring.Off);

    public static AudioSourceRouting FromLegacy(byte mask, AudioMonitoring monitoring)
        => Empty.WithLegacyTrackMask(mask).WithLegacyMonitoring(monitoring);

    /// <summary>
    /// Sets one bit for each send whose BusId AudioRoutingIds recognizes as a track. Program and
    /// monitor sends add no bit.
    /// </summary>
    public byte GetLegacyTrackMask()
    {
        byte value = 0;
        for (var i = 0; i < Sends.Count; i++)
            if (AudioRoutingIds.TryGetTrackIndex(Sends[i].BusId, out var track)) value |= (byte)(1 << track);
        return value;
    }

    /// <summary>
    /// Only the low six bits are used. Sends that are neither program nor track are kept first,
    /// then program if any bit is set, then tracks in index order. For example, mask 5 keeps those
    /// other sends, then adds program, track 0 and track 2.
    /// </summary>
    public AudioSourceRouting WithLegacyTrackMask(byte mask)
    {
        mask &= 63;
        var sends = Sends.Where(send => !string.Equals(send.BusId, "program", StringComparison.Ordinal) &&
            !AudioRoutingIds.TryGetTrackIndex(send.BusId, out _)).ToList();
        if (mask != 0) Add("program");
        for (var index = 0; index < AudioRoutingIds.MaximumTrackCount; index++)
            if ((mask & (1 << index)) != 0) Add(AudioRoutingIds.Track(index));
        return new AudioSourceRouting(sends, MonitoringMode);

        // An existing send with the same BusId is reused, keeping its tap and gain. Otherwise a
        // post-fader send at gain 1 is created.
        void Add(string id) => sends.Add(Sends.FirstOrDefault(send => string.Equals(send.BusId, id, StringComparison.Ordinal)) ?? new AudioSend(id, AudioSendTap.PostFader, 1f));
    }

    public AudioSourceRouting WithLegacyMonitoring(AudioMonitoring mode)
    {
        IEnumerable<AudioSend> sends = Sends;
        // Adds a monitor send only when the mode is not Off and none exists yet. Setting Off
        // leaves an existing monitor send in place.
        if (mode != AudioMonitoring.Off && !Sends.Any(send => string.Equals(send.BusId, "monitor", StringComparison.Ordinal)))
            sends = sends.Append(new AudioSend("monitor", AudioSendTap.PostFader, 1f));
        return new AudioSourceRouting(sends, mode);
    }

    public static AudioSourceRouting Empty { get; } = new(Array.Empty<AudioSend>());

    /// <summary>
    /// Replaces any send with the same BusId. The new send moves to the end of the list.
    /// </summary>
    public AudioSourceRouting SetSend(AudioSend send)
    {
        ArgumentNullException.ThrowIfNull(send);
        return new AudioSourceRouting(
            Sends.Where(existing => !string.Equals(existing.BusId, send.BusId, StringComparison.Ordinal)).Append(send),
            MonitoringMode);
    }

    public AudioSourceRouting RemoveSend(string busId)
        => new(Sends.Where(send => !string.Equals(send.BusId, busId, StringComparison.Ordinal)), MonitoringMode);

    /// <summary>
    /// Send order is ignored: the counts must match and each send must be contained in the other
    /// list.
    /// </summary>
    public bool ContentEquals(AudioSourceRouting? other)
        => other is not null && MonitoringMode == other.MonitoringMode &&
           Sends.Count == other.Sends.Count && Sends.All(send => other.Sends.Contains(send));

    public Dictionary<string, object> ToPropertyBag() => new()
    {
        ["monitoringMode"] = MonitoringMode.ToString(),
        ["sends"] = Sends.Select(send => (object)new Dictionary<string, object>
        {
            ["busId"] = send.BusId, ["tap"] = send.Tap.ToString(), ["gain"] = (double)send.Gain,
        }).ToList(),
    };

    /// <summary>
    /// Expects the shape that ToPropertyBag produces. A missing monitoringMode means Off. Each gain
    /// must be a boxed double, so an integer or float value is rejected with an ArgumentException.
    /// </summary>
    public static AudioSourceRouting FromPropertyBag(object? value)
    {
        if (value is not IReadOnlyDictionary<string, object> d || !d.TryGetValue("sends", out var raw) ||
            raw is not IReadOnlyList<object> rawSends) throw new ArgumentException("Audio routing must contain a sends collection.", nameof(value));
        var mode = AudioMonitoring.Off;
        if (d.TryGetValue("monitoringMode", out var rawMode) && (rawMode is not string s || !Enum.TryParse(s, out mode))) throw new ArgumentException("Invalid audio monitoring mode.", nameof(value));
        var sends = new List<AudioSend>();
        foreach (var item in rawSends)
        {
            if (item is not IReadOnlyDictionary<string, object> row || !row.TryGetValue("busId", out var rid) ||
                rid is not string id || !row.TryGetValue("tap", out var rtap) || rtap is not string tapText ||
                !Enum.TryParse(tapText, out AudioSendTap tap) || !row.TryGetValue("gain", out var rawGain) || rawGain is not double gain) throw new ArgumentException("Invalid audio send.", nameof(value));
            sends.Add(new AudioSend(id, tap, (float)gain));
        }
        return new AudioSourceRouting(sends, mode);
    }
}
