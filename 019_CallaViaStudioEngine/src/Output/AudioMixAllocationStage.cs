/*
 * Labels stages of an audio mix pass, such as routing, provider reads, bus rendering, and
 * per-source windowing, guard, gain and bus steps.
 */
namespace CallaVia.Studio.Engine.Output;

internal enum AudioMixAllocationStage
{
    Entry,
    Routing,
    Control,
    Pull,
    BeforeProviderRead,
    AfterProviderRead,
    PlacementRender,
    BeforeBuses,
    AfterBuses,
    CompleteTick,
    Exit,
    BufferFull,
    ProgramBuffering,
    RetiringSources,
    BeforeSourceRender,
    SourceWindow,
    SourceGuard,
    SourceGain,
    SourceBuses
}
