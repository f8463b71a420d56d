/*
 * Turns a video into a copy with a dubbed audio track, in two halves that can run together or
 * apart. PrepareTranslationCoreAsync gets the transcript and translates it into an SRT draft.
 * SynthesizeAsync speaks the cues into a temporary mono WAV, muxes that WAV into the output and
 * measures the round trip. RunAsync chains both halves, while PrepareTranslationAsync and
 * SynthesizeFromTranslationAsync let the draft SRT be edited in between. Each phase reports
 * progress as completed of total units.
 */
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Subtitles.Registry;

namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Dubbing pipeline: transcript → batch translation → speech synthesis placed at each cue's start
/// (a cue whose speech would overrun its window is sped up to at most the overflow cap; speech that
/// still runs into the next cue pushes that cue later, and the largest such push is reported) →
/// mux of the dub track into the video → round-trip WER of the dub against its text.
/// </summary>
public sealed class DubbingService(
    IDubTranscriptProvider transcripts,
    IDubBatchTranslator translator,
    IDubSpeechSynthesizer synthesizer,
    IDubbingMuxService mux,
    IDubRoundTripWer wer) : IDubbingService
{
    /// <summary>
    /// Voice used when the caller passes none.
    /// </summary>
    private const string DefaultVoice = "F1";

    public async Task<DubbingResult> RunAsync(DubbingRequest request, IProgress<DubbingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The draft SRT goes beside the output: an output of movie.mp4 gives movie.srt.
        var draft = await PrepareTranslationCoreAsync(request.InputVideoPath, request.SourceLanguage, request.TargetLanguage,
            Path.ChangeExtension(request.OutputPath, ".srt"), progress, request.AsrModel, cancellationToken).ConfigureAwait(false);
        var result = await SynthesizeAsync(request.InputVideoPath, draft.Segments, request.SourceLanguage, request.TargetLanguage,
            request.Voice, request.OutputPath, progress, cancellationToken).ConfigureAwait(false);
        // SynthesizeAsync reports zero failed translations, so the count from the draft is copied
        // in here.
        return result with { FailedTranslationCount = draft.FailedTranslationCount };
    }

    public Task<DubTranslationDraft> PrepareTranslationAsync(string inputVideoPath, string? sourceLanguage, string targetLanguage,
        string outputSrtPath, IProgress<DubbingProgress>? progress = null, SubtitleModelEntry? asrModel = null,
        CancellationToken cancellationToken = default) =>
        PrepareTranslationCoreAsync(inputVideoPath, sourceLanguage, targetLanguage, outputSrtPath, progress, asrModel, cancellationToken);

    public async Task<DubbingResult> SynthesizeFromTranslationAsync(string inputVideoPath, string editedSrtPath,
        string? sourceLanguage, string targetLanguage, string? voice, string outputPath,
        IProgress<DubbingProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The edited SRT goes through the same lenient cue reader the draft came from.
        var segments = DubSrtParser.Parse(await File.ReadAllTextAsync(editedSrtPath, cancellationToken).ConfigureAwait(false));
        return await SynthesizeAsync(inputVideoPath, segments, sourceLanguage, targetLanguage, voice, outputPath, progress,
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<DubTranslationDraft> PrepareTranslationCoreAsync(string inputVideoPath, string? sourceLanguage,
        string targetLanguage, string outputSrtPath, IProgress<DubbingProgress>? progress, SubtitleModelEntry? asrModel,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inputVideoPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetLanguage);
        progress?.Report(new DubbingProgress(DubbingPhase.Transcript, 0, 1));
        var transcript = await transcripts.GetTranscriptAsync(inputVideoPath, sourceLanguage, asrModel, cancellationToken)
            .ConfigureAwait(false);
        progress?.Report(new DubbingProgress(DubbingPhase.Transcript, 1, 1));
        var total = transcript.Segments.Count;
        // Without a source language, the target language is passed as the source. The translator
        // reports a fraction, which is scaled to segments: 0.5 of 40 segments reports 20 of 40.
        var translation = await translator.TranslateAsync(transcript.Segments, sourceLanguage ?? targetLanguage, targetLanguage,
            outputSrtPath, new Progress(fraction => progress?.Report(
                new DubbingProgress(DubbingPhase.Translate, (int)Math.Round(fraction * total), total))), cancellationToken)
            .ConfigureAwait(false);
        return new DubTranslationDraft(translation.OutputPath, translation.Segments, transcript.Source,
            translation.FailedSegmentCount);
    }

    private async Task<DubbingResult> SynthesizeAsync(string inputVideoPath, IReadOnlyList<SubtitleSegment> segments,
        string? sourceLanguage, string targetLanguage, string? voice, string outputPath,
        IProgress<DubbingProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        // Blank cues are dropped and the rest sorted by start, because the loop places cues in
        // order and only moves forward through the track.
        var cues = segments.Where(segment => !string.IsNullOrWhiteSpace(segment.Text)).OrderBy(segment => segment.StartNs).ToArray();
        // The synthesizer is prepared before its SampleRate is read; the preparation progress is
        // not forwarded anywhere.
        await synthesizer.PrepareAsync(new Progress<float>(), cancellationToken).ConfigureAwait(false);
        var rate = synthesizer.SampleRate;
        var dubPath = Path.Combine(Path.GetTempPath(), $"dub-track-{Guid.NewGuid():N}.wav");
        long maxDriftNs = 0;
        try
        {
            // Synthesis and writing run on a pool thread, and cancellation is checked before each
            // cue.
            await Task.Run(() =>
            {
                using var writer = new DubMonoFloatWavWriter(dubPath, rate);
                long written = 0;
                for (var index = 0; index < cues.Length; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var cue = cues[index];
                    // A cue whose end precedes its start gets a zero slot rather than a negative
                    // one.
                    var slotNs = Math.Max(0, cue.EndNs - cue.StartNs);
                    // A cue judged too long for its slot is spoken at the speed cap; all other
                    // cues are spoken at normal speed.
                    var speed = DubOverflowEstimator.IsLikelyOverflow(cue.Text, slotNs) ? (float)DubOverflowEstimator.SpeedCap : 1f;
                    var samples = DubSynthTrim.Trim(synthesizer.Synthesize(cue.Text, targetLanguage, voice ?? DefaultVoice, speed), rate);
                    // The start in nanoseconds becomes a sample index: 2.5 s at 24000 Hz is
                    // 2_500_000_000 × 24000 / 1_000_000_000 = 60000.
                    var start = cue.StartNs * rate / 1_000_000_000L;
                    // If the track ends before the cue, the gap is filled with silence. Otherwise
                    // earlier speech has overrun and this cue starts late: 66000 samples written
                    // against a start of 60000 at 24000 Hz is a 250 ms drift, and the largest
                    // drift is kept.
                    if (start > written) writer.WriteSilence(start - written);
                    else maxDriftNs = Math.Max(maxDriftNs, (written - start) * 1_000_000_000L / rate);
                    writer.WriteSamples(samples);
                    // Tracks the track's length in samples, including any silence just added.
                    written = Math.Max(written, start) + samples.Length;
                    progress?.Report(new DubbingProgress(DubbingPhase.Synthesize, index + 1, cues.Length));
                }
                // The writer is finished inside the task, before the mux step reads the file.
                writer.Finish();
            }, cancellationToken).ConfigureAwait(false);
            // The synthesizer is released once synthesis ends, before muxing.
            synthesizer.Release();

            progress?.Report(new DubbingProgress(DubbingPhase.Mux, 0, 1));
            // Both languages are converted to ISO 639-2 tags for the container; the source
            // language may be null.
            var muxed = await mux.MuxAsync(new DubbingMuxRequest(inputVideoPath, dubPath, outputPath,
                DubLanguageTags.ToIso6392(targetLanguage), DubLanguageTags.ToIso6392(sourceLanguage)), null, cancellationToken)
                .ConfigureAwait(false);
            // A false mux result becomes an InvalidOperationException, and the finally block still
            // deletes the temp track.
            if (!muxed) throw new InvalidOperationException("Не удалось записать дорожку дубляжа в видео.");
            progress?.Report(new DubbingProgress(DubbingPhase.Mux, 1, 1));

            progress?.Report(new DubbingProgress(DubbingPhase.RoundTrip, 0, 1));
            DubWerResult? roundTrip = null;
            try
            {
                // The temporary dub WAV, not the muxed output, is measured against the cue texts
                // joined by spaces. The filter below lets cancellation propagate.
                roundTrip = await wer.MeasureAsync(dubPath, string.Join(" ", cues.Select(cue => cue.Text)), targetLanguage,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The round trip is a quality measure only; the dub stands without it.
            }
            progress?.Report(new DubbingProgress(DubbingPhase.RoundTrip, 1, 1));
            // Failed translations are zero here; RunAsync fills in the real count.
            return new DubbingResult(outputPath, cues.Length, maxDriftNs, 0, roundTrip);
        }
        finally
        {
            // The temp track is deleted on both success and failure; only IOException is
            // swallowed.
            try { File.Delete(dubPath); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Passes each fraction straight to the delegate on the reporting thread. The generic new
    /// Progress&lt;float&gt;() in SynthesizeAsync still resolves to the BCL type, because this
    /// nested class is not generic.
    /// </summary>
    private sealed class Progress(Action<float> report) : IProgress<float>
    {
        public void Report(float value) => report(value);
    }
}
