/*
 * Checks that GigaAmStreamingTranscriber reads its vocabulary, blank id and model file names from
 * config.json and gets a CTC session from the supplied factory. It then decodes the per-frame
 * class ids into text. ScriptedSession serves as both factory and session: Create records the
 * encoder path it receives, and Run replays fixed frames.
 */
using System.Text.Json;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.Engine.Subtitles.GigaAm;
using CallaVia.Studio.Engine.Subtitles.Registry;
using Xunit;

namespace CallaVia.Studio.Tests.Engine;

public sealed class EngineGigaAmTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("callavia-gigaam-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>Emits, frame by frame, the class ids it was given as one-hot log-probabilities.</summary>
    private sealed class ScriptedSession(int[] frames, int width) : ICtcSession, ICtcSessionFactory
    {
        public int VocabPlusBlank => width;
        public bool IsGpuEncoder => false;
        public string? EncoderPath { get; private set; }

        /// <summary>
        /// Fails if the transcriber asks for a vocabulary size other than the scripted width, which
        /// here is 3 tokens plus the blank.
        /// </summary>
        public ICtcSession Create(string preprocessorPath, string encoderPath, int expectedVocabPlusBlank)
        {
            Assert.Equal(width, expectedVocabPlusBlank);
            EncoderPath = encoderPath;
            return this;
        }

        public CtcInferenceResult Run(ReadOnlyMemory<float> audio)
        {
            // Every class is set to −10 and the scripted class in each frame to 0, so the scripted
            // id is each frame's clear best.
            var logProbs = new float[frames.Length * width];
            Array.Fill(logProbs, -10f);
            for (var i = 0; i < frames.Length; i++) logProbs[i * width + frames[i]] = 0f;
            return new CtcInferenceResult(logProbs, frames.Length, width, frames.Length);
        }

        public void FallBackEncoderToCpu() { }
        public void Dispose() { }
    }

    [Fact]
    public async Task UtteranceIsDecodedThroughTheCtcSessionAndTheModelVocabulary()
    {
        string[] vocab = ["\u2581при", "вет", "\u2581мир"];
        File.WriteAllText(Path.Combine(_directory, "config.json"), JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["vocab"] = vocab, ["vocab_size"] = 3, ["blank_id"] = 3,
            ["preprocessor_onnx"] = "preprocessor.onnx", ["encoder_onnx"] = "encoder_ctc_head.onnx"
        }));
        // Blanks (3) separate repeats; repeated ids without a blank collapse to one token.
        var session = new ScriptedSession([3, 0, 0, 3, 1, 1, 3, 2, 3], 4);
        await using var transcriber = new GigaAmStreamingTranscriber(
            new GigaAmModelStore(_directory), session, false, (_, _, _) => Task.FromResult(_directory));

        await transcriber.StartAsync(SubtitleModelRegistry.GetById("gigaam-v3-e2e-ctc")!, "ru");
        // 16,000 samples starting at 2 s. The expected end of 3 s shows these samples count as 1 s
        // at 16 kHz.
        var segments = await transcriber.TranscribeUtteranceAsync(new float[16_000], 2_000_000_000);

        var segment = Assert.Single(segments);
        Assert.Equal("привет мир", segment.Text);
        Assert.Equal(2_000_000_000, segment.StartNs);
        Assert.Equal(3_000_000_000, segment.EndNs);
        // The encoder path is the model folder joined with the config's encoder_onnx value.
        Assert.Equal(Path.Combine(_directory, "encoder_ctc_head.onnx"), session.EncoderPath);
    }
}
