/*
 * Static arrays of the output enum values, each built once when the class is first used and then
 * shared by every caller.
 */
using CallaVia.Studio.Domain.Output;

namespace CallaVia.Studio.ViewModels.OutputGraph;

public static class OutputEnumSources
{
    /// <summary>
    /// Distinct drops the repeats Enum.GetValues returns when several members share one underlying
    /// value; Containers and StreamingProtocols keep every entry.
    /// </summary>
    public static OutputVideoCodec[] Codecs { get; } = Enum.GetValues<OutputVideoCodec>().Distinct().ToArray();
    public static OutputHardwarePreference[] HardwarePreferences { get; } = Enum.GetValues<OutputHardwarePreference>().Distinct().ToArray();
    public static OutputContainerFormat[] Containers { get; } = Enum.GetValues<OutputContainerFormat>();
    public static OutputStreamingProtocol[] StreamingProtocols { get; } = Enum.GetValues<OutputStreamingProtocol>();
    public static OutputQualityPreset[] QualityPresets { get; } = Enum.GetValues<OutputQualityPreset>().Distinct().ToArray();
    public static OutputResolutionMode[] ResolutionModes { get; } = Enum.GetValues<OutputResolutionMode>().Distinct().ToArray();
}
