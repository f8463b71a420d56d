/*
 * Validates and holds one audio bus's settings. The constructor checks every argument and binds
 * the id to the role, so any instance that exists satisfies those rules. The With methods never
 * mutate: each goes through Copy, which calls the same constructor with one value changed, so
 * every edit is validated again and an invalid edit throws instead of producing a bus.
 */
namespace CallaVia.Studio.Domain.Audio;

#pragma warning disable CA1067
/// <summary>
/// Describes one immutable audio bus without performing media I/O.
/// </summary>
public sealed record AudioBusDefinition
{
    public AudioBusDefinition(
        string id,
        string name,
        AudioBusRole role,
        int? trackIndex = null,
        float volume = 1f,
        bool muted = false,
        bool limiterEnabled = true,
        AudioAuxMixPolicy auxMixPolicy = AudioAuxMixPolicy.ExplicitSends,
        IReadOnlyList<string>? excludedSourceIds = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (!Enum.IsDefined(role))
        {
            throw new ArgumentOutOfRangeException(nameof(role));
        }
        // Volume is a linear 0 to 1 range with both ends allowed; NaN and infinities fail
        // IsFinite, so 1.5f or float.NaN both throw.
        if (!float.IsFinite(volume) || volume is < 0f or > 1f)
        {
            throw new ArgumentOutOfRangeException(nameof(volume));
        }
        if (!Enum.IsDefined(auxMixPolicy))
        {
            throw new ArgumentOutOfRangeException(nameof(auxMixPolicy));
        }
        // The caller's list is copied, so later changes to it cannot reach this bus; null counts
        // as no exclusions.
        var exclusions = (excludedSourceIds ?? Array.Empty<string>()).ToArray();
        if (exclusions.Any(string.IsNullOrWhiteSpace)
            || exclusions.Distinct(StringComparer.Ordinal).Count() != exclusions.Length)
        {
            throw new ArgumentException("Excluded source IDs must be unique and non-empty.",
                nameof(excludedSourceIds));
        }
        // Only auxiliary buses may carry a non-default policy or exclusions; for example, a
        // Program bus with one excluded source throws here.
        if (role != AudioBusRole.Auxiliary
            && (auxMixPolicy != AudioAuxMixPolicy.ExplicitSends || exclusions.Length != 0))
        {
            throw new ArgumentException("Auxiliary mix policy is valid only for auxiliary buses.",
                nameof(auxMixPolicy));
        }
        // Program and Monitor must use their fixed ids with no track index, a recording track with
        // index 2 must be exactly "track-2", and an auxiliary bus needs a 32-digit hex GUID
        // without hyphens. These id sets do not overlap, so an id alone fixes the role and track
        // index.
        var identityMatches = role switch
        {
            AudioBusRole.Program => string.Equals(
                id, AudioRoutingIds.Program, StringComparison.Ordinal) && trackIndex is null,
            AudioBusRole.Monitor => string.Equals(
                id, AudioRoutingIds.Monitor, StringComparison.Ordinal) && trackIndex is null,
            AudioBusRole.RecordingTrack => trackIndex is >= 0 and < AudioRoutingIds.MaximumTrackCount
                && string.Equals(id, AudioRoutingIds.Track(trackIndex.Value), StringComparison.Ordinal),
            AudioBusRole.Auxiliary => trackIndex is null
                && Guid.TryParseExact(id, "N", out _),
            _ => false
        };
        if (!identityMatches)
        {
            throw new ArgumentException(
                "Bus identity does not match its role or track index.", nameof(id));
        }
        Id = id;
        Name = name;
        Role = role;
        TrackIndex = trackIndex;
        Volume = volume;
        Muted = muted;
        LimiterEnabled = limiterEnabled;
        AuxMixPolicy = auxMixPolicy;
        ExcludedSourceIds = Array.AsReadOnly(exclusions);
    }

    public string Id { get; }
    public string Name { get; }
    public AudioBusRole Role { get; }
    public int? TrackIndex { get; }
    public float Volume { get; }
    public bool Muted { get; }
    public bool LimiterEnabled { get; }
    public AudioAuxMixPolicy AuxMixPolicy { get; }
    public IReadOnlyList<string> ExcludedSourceIds { get; }

    public AudioBusDefinition WithName(string name) => Copy(name: name);
    public AudioBusDefinition WithVolume(float volume) => Copy(volume: volume);
    public AudioBusDefinition WithMuted(bool muted) => Copy(muted: muted);
    public AudioBusDefinition WithLimiterEnabled(bool enabled) =>
        Copy(limiterEnabled: enabled);
    public AudioBusDefinition WithAuxMixPolicy(AudioAuxMixPolicy policy) =>
        Copy(auxMixPolicy: policy);
    /// <summary>
    /// On a non-auxiliary bus this throws unless the sequence is empty, because the constructor
    /// checks the exclusions again.
    /// </summary>
    public AudioBusDefinition WithExcludedSourceIds(IEnumerable<string> sourceIds) =>
        Copy(excludedSourceIds: sourceIds.ToArray());

    /// <summary>
    /// A null argument means keep the current value; Id, Role and TrackIndex are always carried
    /// over, so no With method can change a bus's identity.
    /// </summary>
    private AudioBusDefinition Copy(string? name = null, float? volume = null,
        bool? muted = null, bool? limiterEnabled = null,
        AudioAuxMixPolicy? auxMixPolicy = null,
        IReadOnlyList<string>? excludedSourceIds = null) =>
        new(Id, name ?? Name, Role, TrackIndex, volume ?? Volume, muted ?? Muted,
            limiterEnabled ?? LimiterEnabled, auxMixPolicy ?? AuxMixPolicy,
            excludedSourceIds ?? ExcludedSourceIds);
}
#pragma warning restore CA1067
