/*
 * Decides which audio channel counts (2, 8 or 16) a camera capture may use and which stereo pair
 * within them is selectable. The usable counts are capped by both the device-reported maximum and
 * the limit of the resolved video connection.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public static class CameraAudioChannelSelection
{
    private static readonly IReadOnlyList<int> Stereo = Array.AsReadOnly([2]);
    private static readonly IReadOnlyList<int> Eight = Array.AsReadOnly([2, 8]);
    private static readonly IReadOnlyList<int> Sixteen = Array.AsReadOnly([2, 8, 16]);

    public static bool IsLegalCount(int capturedChannels) => capturedChannels is 2 or 8 or 16;

    /// <summary>
    /// Pairs are zero-based. The uint cast turns a negative pair into a huge value, so one
    /// comparison checks both bounds. For example, 8 channels allow pairs 0 to 3.
    /// </summary>
    public static bool IsValidPair(int capturedChannels, int selectedPair)
        => IsLegalCount(capturedChannels) && (uint)selectedPair < (uint)(capturedChannels / 2);

    public static void Validate(int capturedChannels, int selectedPair)
    {
        if (!IsLegalCount(capturedChannels)) throw new ArgumentOutOfRangeException(nameof(capturedChannels), capturedChannels, "Capture requires 2, 8 or 16 audio channels.");
        if (!IsValidPair(capturedChannels, selectedPair)) throw new ArgumentOutOfRangeException(nameof(selectedPair), selectedPair, "The stereo pair must belong to the captured channels.");
    }

    public static IReadOnlyList<int> AvailableCounts(int? reportedMaximum, CameraVideoConnection resolvedConnection)
    {
        var connectionLimit = resolvedConnection switch
        {
            CameraVideoConnection.Hdmi => 8,
            CameraVideoConnection.Sdi or CameraVideoConnection.OpticalSdi => 16,
            _ => 2
        };
        // A missing report counts as 2. For example, a report of 16 over HDMI gives min(16, 8) =
        // 8, which returns [2, 8].
        var maximum = Math.Min(reportedMaximum ?? 2, connectionLimit);
        return maximum >= 16 ? Sixteen : maximum >= 8 ? Eight : Stereo;
    }

    /// <summary>
    /// A null reportedMaximum makes the first comparison false, so capacity counts as reported only
    /// when a maximum was given, the connection is HDMI, SDI or optical SDI, and the requested
    /// count is among the available ones.
    /// </summary>
    public static bool IsCapacityReported(int capturedChannels, int? reportedMaximum, CameraVideoConnection resolvedConnection)
        => reportedMaximum >= capturedChannels
            && resolvedConnection is CameraVideoConnection.Hdmi or CameraVideoConnection.Sdi or CameraVideoConnection.OpticalSdi
            && AvailableCounts(reportedMaximum, resolvedConnection).Contains(capturedChannels);
}
