namespace CallaVia.Studio.Domain.Audio;

/// <summary>What an audio bus is used for.</summary>
public enum AudioBusRole
{
    Program,
    RecordingTrack,
    Monitor,
    Auxiliary,
    Aux = Auxiliary,
    Track = RecordingTrack,
}

/// <summary>Which sources feed an auxiliary mix.</summary>
public enum AudioAuxMixPolicy
{
    /// <summary>
    /// ExplicitSends takes only sources sent to the aux; ProgramSources follows what feeds program.
    /// </summary>
    ExplicitSends,
    ProgramSources,
    DefaultMixAlso = ProgramSources,
    Explicit = ExplicitSends,
}
