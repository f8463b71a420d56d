namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Round-trip WER: ASR transcribes the dubbing tracks of the
/// <em>primary recording</em> (track 2, upmixed stereo) and reports WER against the known source text —
/// diagnostic only, does not gate the output file. 换音频轨的混音缩混结果 does not exist in the current
/// UI, so the alternative reference case is not implemented — a documented
/// outcome, not a silent subset of the requirement.
/// </summary>
public interface IDubRoundTripWer
{
    /// <summary>
    /// The result is diagnostic only and never blocks the dubbed output.
    /// </summary>
    Task<DubWerResult> MeasureAsync(
        string dubTrackWavPath,
        string referenceText,
        string language,
        CancellationToken cancellationToken = default);
}
