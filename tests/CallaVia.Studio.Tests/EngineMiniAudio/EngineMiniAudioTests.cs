/*
 * Tests the native audio device service and PulseAudio capture against a real PulseAudio null sink
 * created with pactl. PulseNullSink starts a daemon when none answers, loads the sink under a
 * per-process name and unloads it on dispose. Its monitor source is what the capture test records
 * from.
 */
using System.Diagnostics;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.MiniAudio;
using Xunit;

namespace CallaVia.Studio.Tests.EngineMiniAudio;

public class EngineMiniAudioTests
{
    [Fact]
    public void DeviceServiceListsAPulseAudioNullSinkAndItsMonitor()
    {
        using var sink = PulseNullSink.TryLoad();
        // A missing PulseAudio makes this test fail rather than skip.
        Assert.NotNull(sink);
        // Registered as the app's IAudioDeviceService on Linux.
        using var service = new NativeAudioDeviceService();

        // Endpoints are listed as "pulseaudio:" plus the PulseAudio name, with the sink as an
        // output and its .monitor source as an input.
        Assert.Contains(service.OutputDevices, device => device.Path == $"pulseaudio:{sink.Name}" && !device.IsInput);
        Assert.Contains(service.InputDevices, device => device.Path == $"pulseaudio:{sink.Name}.monitor" && device.IsInput);
    }

    [Fact]
    public void CaptureOfAnAbsentEndpointReportsTheBackendUnavailable()
    {
        using var source = new NativeAudioCaptureSource(
            new AudioEndpointIdentity("pulseaudio:alsa_input.absent", AudioEndpointCaptureKind.Microphone));

        // Starting against a source that does not exist throws; afterwards the source holds the
        // exception in Failure and Generation is 1.
        Assert.Throws<NativeAudioUnavailableException>(source.Start);
        Assert.False(source.IsCapturing);
        Assert.IsType<NativeAudioUnavailableException>(source.Failure);
        Assert.Equal(1, source.Generation);
    }

    [Fact]
    public void PulseStreamCapturesFloatStereoFromANullSinkMonitor()
    {
        using var sink = PulseNullSink.TryLoad();
        if (sink is null)
        {
            // Without a PulseAudio server the stream reports its missing library or server instead
            // of capturing.
            var stream = new PulseAudioStream("absent.monitor", true, (_, _, _) => { }, () => true, _ => { });
            var error = Record.Exception(stream.Start);
            Assert.True(error is DllNotFoundException or NativeAudioUnavailableException, error?.ToString());
            return;
        }

        Assert.Equal(sink.Name + ".monitor", PulseAudioMonitorResolver.Resolve(sink.Name));
        long frames = 0;
        Exception? failure = null;
        using var captured = new ManualResetEventSlim();
        // Only callbacks with a non-null input buffer count, and the event fires once 4800 frames
        // (100 ms at 48 kHz) have arrived. Interlocked keeps the count exact if callbacks run on
        // another thread.
        using (var stream = new PulseAudioStream(sink.Name + ".monitor", true,
                   (_, input, count) => { if (input != 0 && Interlocked.Add(ref frames, count) >= 4_800) captured.Set(); },
                   () => true, error => failure = error))
        {
            stream.Start();
            Assert.True(captured.Wait(TimeSpan.FromSeconds(10)), failure?.ToString());
        }
        // Stopping the stream on dispose must not report an error either.
        Assert.Null(failure);
    }

    /// <summary>
    /// A null sink in a PulseAudio daemon: the daemon is started when none answers, the sink is
    /// unloaded again on dispose. Null when PulseAudio is not installed.
    /// </summary>
    internal sealed class PulseNullSink : IDisposable
    {
        private readonly string _module;
        internal string Name { get; }

        private PulseNullSink(string name, string module) => (Name, _module) = (name, module);

        internal static PulseNullSink? TryLoad()
        {
            // A failed pactl info means no server answered, so a daemon is started and polled
            // every 100 ms for up to 10 s.
            if (Run("pactl", "info") is null)
            {
                if (Run("pulseaudio", "-D --system=false --exit-idle-time=-1") is null) return null;
                var deadline = Stopwatch.StartNew();
                while (Run("pactl", "info") is null && deadline.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(100);
            }
            // The process ID keeps the sinks of concurrent test runs apart.
            string name = "callavia_test_" + Environment.ProcessId;
            // load-module prints the module index, which is trimmed and kept so Dispose can unload
            // it.
            string? module = Run("pactl", $"load-module module-null-sink sink_name={name} format=float32le rate=48000 channels=2");
            return module is null ? null : new PulseNullSink(name, module.Trim());
        }

        /// <summary>
        /// Returns standard output on exit code 0. It returns null on a non-zero exit, on a run
        /// longer than 10 s, or on the Win32Exception that Process.Start throws when the program
        /// cannot be found.
        /// </summary>
        private static string? Run(string file, string arguments)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo(file, arguments)
                    { RedirectStandardOutput = true, RedirectStandardError = true })!;
                // Output is read to the end before waiting, so a full pipe cannot stall the child
                // process.
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(10_000)) { process.Kill(); return null; }
                return process.ExitCode == 0 ? output : null;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return null;
            }
        }

        public void Dispose() => Run("pactl", "unload-module " + _module);
    }
}
