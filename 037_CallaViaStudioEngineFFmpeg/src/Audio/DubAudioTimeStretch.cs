using System.Globalization;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.FFmpeg.Output;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.FFmpeg.Audio;

/// <summary>
/// Changes a WAV's duration without changing its pitch through FFmpeg's atempo filter, writing
/// float WAV at the input's rate and layout; false when the input cannot be read or FFmpeg fails.
/// </summary>
public sealed class DubAudioTimeStretch : IDubAudioTimeStretch
{
    public Task<bool> StretchAsync(string inputWavPath, string outputWavPath, double tempo, CancellationToken cancellationToken = default)
    {
        if (!double.IsFinite(tempo) || tempo <= 0) throw new ArgumentOutOfRangeException(nameof(tempo));
        if (!File.Exists(inputWavPath)) return Task.FromResult(false);
        return Task.Run(() =>
        {
            try
            {
                Stretch(inputWavPath, outputWavPath, tempo, cancellationToken);
                return true;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                DiagnosticsLogger.Warn(nameof(DubAudioTimeStretch), $"Time stretch of '{inputWavPath}' failed: {error.Message}");
                return false;
            }
        }, cancellationToken);
    }

    /// <summary>One atempo stage takes 0.5 to 100; slower tempos are chained from 0.5 stages.</summary>
    internal static string FilterChain(double tempo)
    {
        var stages = new List<string>();
        for (; tempo < 0.5; tempo /= 0.5) stages.Add("atempo=0.5");
        stages.Add("atempo=" + tempo.ToString("R", CultureInfo.InvariantCulture));
        stages.Add("aformat=sample_fmts=flt");
        return string.Join(',', stages);
    }

    private static unsafe void Stretch(string inputPath, string outputPath, double tempo, CancellationToken cancellationToken)
    {
        using var output = new FfmpegMediaFile();
        using var transcoder = new FfmpegAudioTranscoder(inputPath, FilterChain(tempo));
        output.CreateOutput(outputPath);
        AVStream* stream = transcoder.AddEncodedStream(output.Output, AVCodecID.AV_CODEC_ID_PCM_F32LE,
            transcoder.SampleRate, 0, transcoder.Channels);
        output.WriteHeader(outputPath);
        transcoder.Transcode(output.Output, stream, cancellationToken);
        output.WriteTrailer();
    }
}
