/*
 * Tests AudioMixerService with fakes for everything outside it. The device enumerator is a fixed
 * list, every capture reads a constant 0.5, and settings go to a JSON file unique to each test
 * instance. Channels are added or restored through the mixer, tuned with volume, mute, filters,
 * track mask and monitoring, and then read back. The reads go through recording providers, the
 * sidechain peak buffer, or a second mixer built on the same file after the first has been
 * disposed. The element test checks that editing a channel's filters writes back into a scene
 * element's filter configs.
 */
using System.Text.Json;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Audio.Channels;
using CallaVia.Studio.Audio.Filters;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Filters;
using Xunit;

namespace CallaVia.Studio.Tests.Audio;

public sealed class AudioMixerTests : IDisposable
{
    private static readonly AudioDevice MicA = new() { Name = "Mic A", Path = "in:a", IsInput = true };
    private static readonly AudioDevice MicB = new() { Name = "Mic B", Path = "in:b", IsInput = true };
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own settings file. Dispose
    /// deletes it, and File.Delete does not throw if the file was never written.
    /// </summary>
    private readonly string _settingsPath = Path.Combine(Path.GetTempPath(), $"mixer-{Guid.NewGuid():N}.json");

    public void Dispose() => File.Delete(_settingsPath);

    /// <summary>
    /// The engine (019) sums the snapshot with each channel's volume and mute; 020 hands it the channels,
    /// each reading its capture through its own filters, and feeds the sidechain silence while muted.
    /// </summary>
    [Fact]
    public void TwoChannels_ReachTheProgramSnapshotThroughTheirFilters_AndMuteSilencesTheSidechain()
    {
        using var mixer = NewMixer();
        var a = mixer.AddMicrophone(MicA);
        var b = mixer.AddMicrophone(MicB);
        a.Filters.Add(new GainFilter { GainDb = -6.0206f });
        b.Muted = true;

        // A muted channel is still listed as active.
        Assert.Equal([a, b], mixer.GetActiveAudioChannels());
        // 0.5 from the capture times the -6.0206 dB filter is 0.25.
        Assert.All(Read(a), sample => Assert.Equal(0.25f, sample, 3));
        // The muted channel's recording provider still gives its unmuted 0.5.
        Assert.All(Read(b), sample => Assert.Equal(0.5f, sample, 3));
        Assert.All(Peaks(a), peak => Assert.Equal(0.25f, peak, 3));
        // A muted channel's sidechain peaks are all zero.
        Assert.All(Peaks(b), peak => Assert.Equal(0f, peak));
    }

    private static float[] Read(IAudioChannel channel)
    {
        var block = new float[8];
        var provider = channel.CreateRecordingProvider("program");
        // 8 floats at 2 channels are 4 frames. The return value of 8 shows that ReadSamples counts
        // samples, not frames.
        Assert.Equal(8, provider.ReadSamples(block, 48000, 2));
        ((IDisposable)provider).Dispose();
        return block;
    }

    private static float[] Peaks(IAudioChannel channel)
    {
        var peaks = new float[4];
        long position = 0;
        // Reading from position 0 takes the peaks from the start of the sidechain buffer. Four are
        // expected after the Read calls made earlier in the test. The cast ties this helper to
        // channels derived from AudioChannelBase.
        Assert.Equal(4, ((AudioChannelBase)channel).Sidechain.Read(ref position, peaks, out _));
        return peaks;
    }

    [Fact]
    public void Settings_SaveAndLoadThroughTheStore()
    {
        // The first mixer lives in its own using block, so it is disposed before the second mixer
        // reads the file.
        using (var mixer = NewMixer())
        {
            var a = mixer.AddMicrophone(MicA);
            a.Volume = 0.25f;
            a.Filters.Add(new GainFilter { GainDb = -6f });
            // 0b101 sets bits 0 and 2, so this value checks that a mask with a gap survives the
            // round trip.
            a.AudioTrackMask = 0b101;
            a.Monitoring = AudioMonitoring.MonitorOnly;
            mixer.AddMicrophone(MicB).Muted = true;
            mixer.MasterVolume = 0.8f;
            mixer.Save();
        }

        using var reloaded = NewMixer();
        Assert.Equal(0.8f, reloaded.MasterVolume, 3);
        var channels = reloaded.Channels;
        Assert.Equal(2, channels.Count);
        Assert.All(channels, channel => Assert.True(channel.IsAvailable));
        // 0.25 is exact in binary floating point, so Volume is compared without a tolerance.
        Assert.Equal(0.25f, channels[0].Volume);
        Assert.Equal(-6f, Assert.IsType<GainFilter>(Assert.Single(channels[0].Filters)).GainDb);
        Assert.Equal(0b101, channels[0].AudioTrackMask);
        Assert.Equal(AudioMonitoring.MonitorOnly, channels[0].Monitoring);
        Assert.True(channels[1].Muted);
        // Channels come back in the order they were added, and each keeps its device path.
        Assert.Equal("in:b", channels[1].Device.Path);
    }

    [Fact]
    public void AddingTheSameEndpointTwice_IsRefused()
    {
        using var mixer = NewMixer();
        mixer.AddMicrophone(MicA);
        Assert.Throws<InvalidOperationException>(() => mixer.AddMicrophone(MicA));
        // Refusing the second MicA leaves the one channel already added, with nothing half-added.
        Assert.Single(mixer.Channels);
    }

    [Fact]
    public void ARowWhoseDeviceIsGone_LoadsUnavailable()
    {
        using (var mixer = NewMixer())
        {
            mixer.AddMicrophone(MicA);
            mixer.Save();
        }

        // Only MicB is present now, so the saved MicA row has no device to bind to.
        using var reloaded = NewMixer(inputs: [MicB]);
        var channel = Assert.Single(reloaded.Channels);
        // The row is kept instead of dropped, but it is marked unavailable and left out of the
        // active channels.
        Assert.False(channel.IsAvailable);
        Assert.Empty(reloaded.GetActiveAudioChannels());
    }

    [Fact]
    public void EditingAnElementsFilters_KeepsTheConfigsNoFilterExistsFor()
    {
        using var mixer = NewMixer();
        var element = new SceneElement("clip", ElementType.Audio, new Rect2D(0, 0, 10, 10), new MediaProperties());
        // No filter class exists for "plugin", so the channel cannot turn this config into a
        // filter.
        element.ReplaceAudioFilters([new FilterConfig("plugin", "Plugin")]);
        var channel = mixer.RegisterElementChannel(element);

        channel.Filters.Add(new GainFilter { GainDb = -6f });

        // Adding gain through the channel must write its config into the element and keep the
        // plugin config too. Order() makes the check ignore ordering.
        Assert.Equal(["gain", "plugin"], element.AudioFilters.Select(filter => filter.Id).Order());
    }

    private AudioMixerService NewMixer(AudioDevice[]? inputs = null) =>
        new(new PollingAudioDeviceService(new Devices(inputs ?? [MicA, MicB])),
            new ConstantCaptureFactory(), new JsonFileStore(_settingsPath), ownerContext: null);

    private sealed class Devices(AudioDevice[] inputs) : IAudioDeviceEnumerator
    {
        /// <summary>
        /// Inputs are the fixed array given. The output list is always empty.
        /// </summary>
        public IReadOnlyList<AudioDevice> EnumerateInput() => inputs;
        public IReadOnlyList<AudioDevice> EnumerateOutput() => [];
    }

    /// <summary>Settings persisted as the JSON the app writes.</summary>
    private sealed class JsonFileStore(string path) : IAudioMixerSettingsStore
    {
        /// <summary>
        /// The file is read once, when the store is created. Later changes live only in Current
        /// until Save writes all of it back.
        /// </summary>
        public AudioMixerSettings Current { get; } = File.Exists(path)
            ? JsonSerializer.Deserialize<AudioMixerSettings>(File.ReadAllText(path))!
            : new AudioMixerSettings();

        public void Save() => File.WriteAllText(path, JsonSerializer.Serialize(Current));
    }

    /// <summary>Capture whose every consumer reads a constant 0.5.</summary>
    private sealed class ConstantCaptureFactory : IAudioProviderFactory
    {
        public IAudioCaptureHandle CreateCaptureProvider(AudioEndpointIdentity identity) => new Handle();
        /// <summary>
        /// Only input endpoints can be captured from this factory.
        /// </summary>
        public bool SupportsCaptureKind(AudioEndpointCaptureKind captureKind) => captureKind == AudioEndpointCaptureKind.Input;

        /// <summary>
        /// Start, Stop and Dispose only flip IsRunning. Each consumer is a new constant source,
        /// whatever its name.
        /// </summary>
        private sealed class Handle : IAudioCaptureHandle
        {
            public bool IsRunning { get; private set; }
            public void Start() => IsRunning = true;
            public void Stop() => IsRunning = false;
            public void Dispose() => IsRunning = false;
            public IAudioProvider CreateConsumer(string consumerName) => new Constant();
        }

        private sealed class Constant : IAudioProvider
        {
            public bool IsActive => true;
            public int ReadSamples(Span<float> buffer, int sampleRate, int channels)
            {
                buffer.Fill(0.5f);
                return buffer.Length;
            }
        }
    }
}
