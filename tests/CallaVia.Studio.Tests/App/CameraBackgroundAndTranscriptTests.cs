/*
 * Builds the program's services as App does, against a throwaway profile in a temp directory, and
 * drives them through several paths. These cover choosing, restoring and retrying a camera
 * background picture or video, reading a dub transcript from an .srt file beside a video, and
 * starting and cancelling live subtitles. A last test holds a subtitle capture's stop inside its
 * final flush. The constructor sets the web API variable and the profile root before building the
 * provider. DisposeAsync undoes these in reverse: provider first, then the profile override, then
 * the directory. SilentEndpoint and HeldTranscriber feed the capture test directly, without the
 * provider.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Engine.Components.Audio;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.DependencyInjection;
using CallaVia.Studio.Services.Dubbing;
using CallaVia.Studio.Startup;
using CallaVia.Studio.Subtitles;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Xunit;

namespace CallaVia.Studio.Tests.App;

/// <summary>Camera background, dub transcript and live-subtitle start, through the services as App builds them.</summary>
[Collection(AppProfileCollection.Name)]
public sealed class CameraBackgroundAndTranscriptTests : IAsyncDisposable
{
    /// <summary>
    /// One fresh directory per test instance, holding both the profile and the files the tests
    /// write.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cv-t2-").FullName;
    private readonly IDisposable _profile;
    private readonly ServiceProvider _services;

    public CameraBackgroundAndTranscriptTests()
    {
        // Set before the provider is built, so anything that reads this variable while the
        // services are built sees a loopback address.
        Environment.SetEnvironmentVariable("CALLAVIA_WEB_API_BASE_URL", "http://127.0.0.1:9/");
        // The program's data paths point into this test's directory until _profile is disposed.
        _profile = StudioDataPaths.UseProfileRoot(Path.Combine(_dir, "profile"));
        // Settings as if no settings file had been found: status Missing with default values.
        var settings = new AppSettingsLoadResult(AppSettingsLoadStatus.Missing, new AppSettings());
        _services = new ServiceCollection()
            .AddBrireVia(ApplicationLaunchPolicy.CreateNormalMode(ApplicationLaunchReason.NormalLaunch), settings)
            .BuildServiceProvider();
    }

    public async ValueTask DisposeAsync()
    {
        // The services are disposed first, so they stop using the profile before its override is
        // undone and the directory removed.
        await _services.DisposeAsync();
        _profile.Dispose();
        // Files still held open can make the delete fail; an IOException is swallowed so cleanup
        // never fails the test.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Writes a solid red PNG of the given size into the test directory and returns its full path.
    /// </summary>
    private string WritePng(string name, int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        // SKColor with three components is fully opaque, so every pixel reads back as RGBA 255, 0,
        // 0, 255.
        bitmap.Erase(new SKColor(255, 0, 0));
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Fact]
    public async Task ChosenPictureBecomesAnImageSnapshotAndAnUnreadableOneAnError()
    {
        var backgrounds = _services.GetRequiredService<CameraBackgroundService>();
        var png = WritePng("bg.png", 3, 2);

        // A readable picture is accepted, becomes the current Image snapshot and is stored as the
        // manual image path in the shared AppSettings.
        Assert.True(await backgrounds.SelectManualFileAsync(png));
        Assert.True(backgrounds.TryGetCameraBackground(out var snapshot));
        Assert.Equal(CameraBackgroundMode.Image, snapshot.Mode);
        Assert.Equal((3, 2), (snapshot.Width, snapshot.Height));
        // The first four bytes are the first pixel in RGBA order, red and opaque, from WritePng's
        // fill.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, snapshot.RgbaPixels[..4].ToArray());
        Assert.Equal(png, _services.GetRequiredService<AppSettings>().CameraBackground.ManualImagePath);
        Assert.Null(backgrounds.LastError);

        var broken = Path.Combine(_dir, "broken.png");
        File.WriteAllText(broken, "not a picture");
        // A file of plain text fails to decode. It sets LastError and allows a retry, but it does
        // not replace the snapshot already shown: Same checks it is the very same object.
        Assert.False(await backgrounds.SelectManualFileAsync(broken));
        Assert.Equal("background-decode-unsupported", backgrounds.LastError);
        Assert.True(backgrounds.CanRetry);
        Assert.True(backgrounds.TryGetCameraBackground(out var kept));
        Assert.Same(snapshot, kept);

        // Retrying replays the failed path, which now decodes.
        File.Copy(WritePng("fixed.png", 4, 4), broken, overwrite: true);
        // RetryLastFailedAsync reuses the failed path, so overwriting that file with a 4×4 picture
        // makes the retry succeed and clears the error state.
        Assert.True(await backgrounds.RetryLastFailedAsync());
        Assert.Null(backgrounds.LastError);
        Assert.False(backgrounds.CanRetry);
        Assert.True(backgrounds.TryGetCameraBackground(out var retried));
        Assert.Equal(4, retried.Width);
    }

    [Fact]
    public async Task PersistedPictureIsRestoredAndAMissingOneFailsClosed()
    {
        var png = WritePng("saved.png", 5, 3);
        // Each service is built directly from settings that name a saved picture; one of them
        // names a file that does not exist.
        using var restored = new CameraBackgroundService(new AppSettings { CameraBackground = CameraBackgroundSettings.ManualImage(png) });
        using var missing = new CameraBackgroundService(
            new AppSettings { CameraBackground = CameraBackgroundSettings.ManualImage(Path.Combine(_dir, "gone.png")) });

        // The tests expect loading to finish only after construction, so this polls for up to 10
        // seconds. It stops once the restored service shows an Image and the other has an error;
        // the asserts below report a timeout.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        CameraBackgroundSnapshot? snapshot = null;
        while ((snapshot?.Mode != CameraBackgroundMode.Image || missing.LastError is null) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(20, TestContext.Current.CancellationToken);
            restored.TryGetCameraBackground(out snapshot);
        }

        Assert.Equal((CameraBackgroundMode.Image, 5, 3), (snapshot!.Mode, snapshot.Width, snapshot.Height));
        Assert.Equal("background-file-missing", missing.LastError);
        Assert.True(missing.CanRetry);
        Assert.True(missing.TryGetCameraBackground(out var shown));
        // A missing file falls back to a solid background with red 0 and alpha 255, not to the
        // lost picture.
        Assert.Equal((CameraBackgroundMode.Solid, (byte)0, (byte)255), (shown.Mode, shown.ColorR, shown.ColorA));
    }

    [AvaloniaFact]
    public async Task VideoBackgroundThatCannotPlayReportsTheMediaErrorAndIsRetired()
    {
        var backgrounds = _services.GetRequiredService<CameraBackgroundService>();
        var clip = Path.Combine(_dir, "loop.mp4");
        // Four zero bytes under an .mp4 name cannot play, so selection must fail with a media
        // error.
        File.WriteAllBytes(clip, [0, 0, 0, 0]);

        Assert.False(await backgrounds.SelectManualFileAsync(clip));

        Assert.False(string.IsNullOrEmpty(backgrounds.LastError));
        // The error must be a reported media failure, not the generic decode-exception code.
        Assert.DoesNotContain("background-decode-exception", backgrounds.LastError);
        Assert.True(backgrounds.CanRetry);
        // A clip that failed is not saved as the manual media path.
        Assert.NotEqual(clip, _services.GetRequiredService<AppSettings>().CameraBackground.ManualMediaPath);
        // Waits until the failed player has been retired; WaitAsync throws if this takes over 10
        // seconds or the test is cancelled.
        await backgrounds.WaitForMediaRetirementAsync().WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);
    }

    [Fact]
    public async Task SidecarWithTwoCuesIsTheTranscriptAndOneCueNeedsAnInstalledModel()
    {
        var provider = _services.GetRequiredService<IDubTranscriptProvider>();
        var video = Path.Combine(_dir, "talk.mp4");
        File.WriteAllBytes(video, [0]);
        var srt = Path.ChangeExtension(video, ".srt");
        // Two cues, the second spanning two lines, sit beside talk.mp4 as talk.srt.
        File.WriteAllText(srt, "1\n00:00:01,000 --> 00:00:02,500\nHello\n\n2\n00:00:03,000 --> 00:00:04,000\nworld\nagain\n");

        var result = await provider.GetTranscriptAsync(video, cancellationToken: TestContext.Current.CancellationToken);

        Assert.Equal(DubTranscriptSource.SrtSidecar, result.Source);
        // The second cue's lines "world" and "again" are joined with one space.
        Assert.Equal(["Hello", "world again"], result.Segments.Select(segment => segment.Text));
        // Times are in nanoseconds: 00:00:01,000 is 1 s = 1_000_000_000 ns, and 00:00:02,500 is
        // 2.5 s = 2_500_000_000 ns.
        Assert.Equal(1_000_000_000L, result.Segments[0].StartNs);
        Assert.Equal(2_500_000_000L, result.Segments[0].EndNs);

        // The second cue's text is only a space, leaving one cue with words; with language "en"
        // the provider is expected to throw InvalidOperationException instead of returning the
        // sidecar.
        File.WriteAllText(srt, "1\n00:00:01,000 --> 00:00:02,000\nOnly\n\n2\n00:00:03,000 --> 00:00:04,000\n \n");
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            provider.GetTranscriptAsync(video, "en", cancellationToken: TestContext.Current.CancellationToken));
    }

    /// <summary>
    /// Polls the overlay's state for up to 10 seconds, running queued UI jobs each round so state
    /// changes posted to the dispatcher land. It returns quietly on timeout; the caller asserts the
    /// state.
    /// </summary>
    private static async Task SettleAsync(SubtitleOverlayService overlay, SubtitleEngineState state)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (overlay.EngineState != state && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    [AvaloniaFact]
    public async Task LiveSubtitlesWithoutAMicrophoneEndInErrorAndACancelledStartEndsIdle()
    {
        var overlay = _services.GetRequiredService<SubtitleOverlayService>();
        // The chosen microphone is not among the devices (PulseAudio's, where a server runs).
        _services.GetRequiredService<AppSettings>().SubtitleSettings.MicrophoneDeviceName = "pulseaudio:absent";

        await overlay.StartAsync();
        await SettleAsync(overlay, SubtitleEngineState.Error);
        Assert.Equal(SubtitleEngineState.Error, overlay.EngineState);
        // The user-facing text for the missing microphone, checked as the overlay reports it.
        Assert.Equal("Микрофон не найден.", overlay.EngineStateText);
        Assert.False(overlay.IsActive);
        // Turns the overlay off after the error, so the next start begins clean.
        await overlay.DisableAsync();

        // Without a microphone the start fails at once, so a plain stop may land after it; a start
        // whose token is cancelled before it loads is the stop's own path (its session token is cancelled).
        using var cancelled = new CancellationTokenSource();
        await cancelled.CancelAsync();
        await overlay.StartAsync(cancellationToken: cancelled.Token);
        await overlay.StopAsync();
        // Runs the jobs the stop queued, so the state below is final.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(SubtitleEngineState.Idle, overlay.EngineState);
        Assert.False(overlay.IsActive);
        Assert.False(overlay.IsRequested);
    }

    /// <summary>A silent endpoint: registry, lease, session and consumer in one.</summary>
    private sealed class SilentEndpoint : IAudioSourceRegistry, IAudioSourceLease, IAudioCaptureSession, IAudioConsumer
    {
        /// <summary>
        /// Acquiring, prewarming, the session and every connection all return this same object, so
        /// one instance serves the whole audio chain.
        /// </summary>
        public IAudioSourceLease Acquire(AudioEndpointIdentity identity, double volume = 1) => this;
        public Task<IAudioSourceLease> PrewarmAsync(AudioEndpointIdentity identity, double volume = 1) => Task.FromResult<IAudioSourceLease>(this);
        public IAudioCaptureSession Session => this;
        public AudioEndpointIdentity Identity => default;
        public bool IsActive => true;
        public double Volume { get; set; }
        public string Name => "silent";
        public IAudioConsumer Connect(string consumerName, double bufferSeconds = 2) => this;
        /// <summary>
        /// Reads never return samples, so the capture receives no audio.
        /// </summary>
        public int ReadSamples(Span<float> buffer, int sampleRate, int channels) => 0;
        public AudioReadResult ReadSamples(Span<float> buffer, Span<AudioPacketTiming> packets, int sampleRate, int channels) => default;
        public void Dispose() { }
    }

    /// <summary>A streaming transcriber whose final flush waits for the test.</summary>
    private sealed class HeldTranscriber : IStreamingTranscriber
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the code awaiting these tasks off the thread that
        /// completes them. Completing one from the test body therefore does not run the capture's
        /// continuation inline.
        /// </summary>
        public readonly TaskCompletionSource Finalizing = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<IReadOnlyList<SubtitleSegment>> Flushed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TranscriberStreamingMode Mode => TranscriberStreamingMode.NativeStreaming;
        public bool IsRunning => true;
        public SubtitleModelEntry? CurrentModel => null;
        public string? CurrentLanguage => null;
        public Task StartAsync(SubtitleModelEntry entry, string language, IProgress<float>? progress = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;
        public Task<IReadOnlyList<SubtitleSegment>> TranscribeUtteranceAsync(ReadOnlyMemory<float> samples, long offsetNs, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<SubtitleSegment>> PushSamplesAsync(ReadOnlyMemory<float> samples, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<SubtitleSegment>>([]);
        /// <summary>
        /// Signals that the flush has begun, then returns a task that stays pending until the test
        /// sets Flushed.
        /// </summary>
        public Task<IReadOnlyList<SubtitleSegment>> FinalizeAsync(CancellationToken cancellationToken = default) { Finalizing.TrySetResult(); return Flushed.Task; }
        public Task<IReadOnlyList<SubtitleSegment>> TranscribeAsync(Stream waveStream, SubtitleModelEntry entry, string language, IProgress<float>? progress = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task SubtitleCaptureRefusesAStartWhileItsStopStillFlushesAndStartsOnceItHasStopped()
    {
        var transcriber = new HeldTranscriber();
        using var capture = await SubtitleAudioCapture.CreateAsync(new SilentEndpoint(), transcriber);
        capture.Start("mic");
        // Not awaited: the stop stays in progress while the transcriber holds its flush.
        var stop = capture.StopAsync();
        // Waits until the stop has reached FinalizeAsync, so the next start lands mid-stop.
        await transcriber.Finalizing.Task;
        // Record.Exception captures what the start throws without failing the test yet.
        var refused = Record.Exception(() => capture.Start("mic"));
        // Releases the flush with no segments so the stop can finish, before any assertion can
        // fail and leave it pending.
        transcriber.Flushed.SetResult([]);
        await stop;
        Assert.IsType<InvalidOperationException>(refused);

        // Once the stop has completed, the same capture starts again.
        capture.Start("mic");
        Assert.True(capture.IsRunning);
    }
}
