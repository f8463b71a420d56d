/*
 * Records the allocated byte count at one mix stage for one source.
 */
namespace CallaVia.Studio.Engine.Output;

internal readonly record struct AudioMixAllocationCheckpoint(
    AudioMixAllocationStage Stage,
    int SourceId,
    long AllocatedBytes);
