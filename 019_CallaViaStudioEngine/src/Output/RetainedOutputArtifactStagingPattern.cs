/*
 * Names the staging patterns applied to retained output artifacts.
 */
namespace CallaVia.Studio.Engine.Output;

internal enum RetainedOutputArtifactStagingPattern
{
    Recording,
    ProgramAudioWave,
    CallaViaEnginePid,
    SetAttributesBeforeData
}
