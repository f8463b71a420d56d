/*
 * Checks the sink that writes mixed program audio as a side-track wave file beside a video
 * recording. Each test mixes one chunk over an empty RecordingScene and passes it to the sink with
 * Emit. It then completes or disposes the sink and inspects the temp directory, while the sink's
 * failure callback collects errors in _failures.
 */
using System.Buffers.Binary;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using Xunit;

namespace CallaVia.Studio.Tests.Engine;

public sealed class OutputWaveSideTrackTests : IDisposable
{
    /// <summary>
    /// Timestamps here are in nanoseconds, so adding 10_000_000 to this origin gives the 10 ms
    /// offset used below.
    /// </summary>
    private const long Origin = 1_000_000_000L;
    private readonly string _directory = Directory.CreateTempSubdirectory("callavia-wave-").FullName;
    private readonly List<Exception> _failures = [];

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// Every sink runs at 48 kHz stereo, and the origin callback returns the video origin, or null
    /// when there is none.
    /// </summary>
    private ProgramAudioWaveSink CreateSink(string path, Func<long?> origin) =>
        new(path, 48_000, 2, 960, 0, origin, _failures.Add);

    [Fact]
    public async Task SideTrackIsPublishedAsRf64FloatWaveAlignedToTheVideoOrigin()
    {
        var path = RecordingTrackWaveSink.CreateOutputPath(Path.Combine(_directory, "show.mkv"));
        Assert.Equal(Path.Combine(_directory, "show.audio_1.wav"), path);
        var mixer = new AudioMixer(new RecordingScene(), 48_000, 2);
        await using var sink = CreateSink(path, () => Origin);

        // The first chunk lands 10 ms after the video origin, so 480 frames of silence precede it.
        var chunkTimestamp = Origin + 10_000_000L;
        mixer.MixAllTracks(chunkTimestamp);
        sink.Emit(mixer, chunkTimestamp);
        // Nothing appears at the target path until CompleteAsync publishes the file.
        Assert.False(File.Exists(path));
        await sink.CompleteAsync();

        var bytes = File.ReadAllBytes(path);
        Assert.Equal("RF64WAVE", System.Text.Encoding.ASCII.GetString(bytes, 0, 4) + System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
        // 480 silent frames for the 10 ms gap plus 480 mixed frames, in two channels of 4-byte
        // floats, give 960 × 2 × 4 = 7680 bytes.
        const int dataBytes = (480 + 480) * 2 * sizeof(float);
        Assert.Equal(ProgramAudioWaveSink.Rf64HeaderSize + dataBytes, bytes.Length);
        // Offset 28 holds the 64-bit data size in the RF64 ds64 chunk, which stands in for the
        // 32-bit RIFF sizes.
        Assert.Equal((ulong)dataBytes, BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(28)));
        // Format tag 3 at offset 56 marks IEEE float samples.
        Assert.Equal(3, BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(56)));
        Assert.Empty(_failures);
        // Only the published file remains, so no temporary file is left beside it.
        Assert.Equal([path], Directory.GetFileSystemEntries(_directory));
    }

    [Fact]
    public void AnExistingTrackTargetStopsStartupBeforeAnyWriterIsCreated()
    {
        var video = Path.Combine(_directory, "show.mkv");
        File.WriteAllText(RecordingTrackWaveSink.CreateOutputPath(video, 2), "kept");

        Assert.Throws<IOException>(() => new RecordingTrackWaveSink(
            video, 2, 48_000, 2, 960, 0, () => Origin, _failures.Add));
        Assert.False(File.Exists(RecordingTrackWaveSink.CreateOutputPath(video, 1)));
        Assert.Throws<ArgumentOutOfRangeException>(() => RecordingTrackWaveSink.CreateOutputPath(video, 7));
    }

    [Fact]
    public async Task AudioWithoutAVideoOriginIsNotPublishedUnaligned()
    {
        var path = Path.Combine(_directory, "take.wav");
        var mixer = new AudioMixer(new RecordingScene(), 48_000, 2);
        var sink = CreateSink(path, () => null);
        mixer.MixAllTracks(Origin);
        sink.Emit(mixer, Origin);

        // Without an origin the audio cannot be placed on the video timeline, so both completion
        // and disposal throw the alignment error, and the callback receives it once.
        await Assert.ThrowsAsync<ProgramAudioWaveAlignmentException>(() => sink.CompleteAsync());
        await Assert.ThrowsAsync<ProgramAudioWaveAlignmentException>(async () => await sink.DisposeAsync());
        Assert.IsType<ProgramAudioWaveAlignmentException>(Assert.Single(_failures));
        Assert.Empty(Directory.GetFileSystemEntries(_directory));
    }

    [Fact]
    public async Task AMixerOfAnotherFormatFailsTheTrackInsteadOfWritingIt()
    {
        var path = Path.Combine(_directory, "take.wav");
        // A 44.1 kHz mixer feeding the 48 kHz sink makes disposal throw and report the mismatch,
        // and no file is written.
        var mixer = new AudioMixer(new RecordingScene(), 44_100, 2);
        var sink = CreateSink(path, () => Origin);
        mixer.MixAllTracks(Origin);
        sink.Emit(mixer, Origin);

        await Assert.ThrowsAsync<InvalidOperationException>(async () => await sink.DisposeAsync());
        Assert.IsType<InvalidOperationException>(Assert.Single(_failures));
        Assert.False(File.Exists(path));
    }
}
