using System.Collections.Immutable;

namespace CallaVia.Studio.Engine.Tts;

/// <summary>One file of a bundle, its expected size and the mirrors tried in order.</summary>
public sealed record SupertonicModelFile(string FileName, long EstimatedBytes, ImmutableArray<string> MirrorUrls);

/// <summary>A Supertonic bundle: the files that go into Tts/{BundleId} and the rate it synthesizes at.</summary>
public sealed record SupertonicModelEntry(string BundleId, string DisplayName, int SampleRate, ImmutableArray<SupertonicModelFile> Files)
{
    public long EstimatedTotalBytes => Files.Sum(f => f.EstimatedBytes);
}

/// <summary>The Supertonic bundles and voice styles the program offers.</summary>
public static class TtsModelRegistry
{
    /// <summary>Voice style ids, each a voice_styles/{id}.json file of the bundle.</summary>
    public static IReadOnlyList<string> VoiceStyleIds { get; } = ["F1", "F2", "M1", "M2"];

    /// <summary>
    /// No download mirror is configured for the bundle, so its files must be placed in the bundle
    /// folder by hand; EnsureDownloadedAsync reports each missing file.
    /// </summary>
    public static SupertonicModelEntry Supertonic3 { get; } = new(
        "supertonic3", "Supertonic 3", 44100,
        [
            File("duration_predictor.onnx", 1_600_000),
            File("text_encoder.onnx", 28_000_000),
            File("vector_estimator.onnx", 132_000_000),
            File("vocoder.onnx", 101_000_000),
            File("tts.json", 8_000),
            File("unicode_indexer.json", 260_000),
            .. VoiceStyleIds.Select(id => File($"voice_styles/{id}.json", 420_000))
        ]);

    private static SupertonicModelFile File(string name, long bytes) => new(name, bytes, ImmutableArray<string>.Empty);
}
