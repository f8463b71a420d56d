/*
 * Receives CEF's off-screen audio callbacks and forwards them to the engine. GetAudioParameters
 * asks for stereo at 48000 Hz, and OnAudioStreamStarted records the channel count and the actual
 * rate that later packets use. Each packet is copied from per-channel float planes into one reused
 * interleaved buffer, which is pinned while the engine reads it. Stream start, stop and error each
 * send a boundary. Every forward is admitted under the callback epoch taken at construction and
 * paired with ExitObserverNotification, and after Dispose every callback returns without
 * forwarding.
 */
using System.Diagnostics;
using CefSharp;
using CefSharp.Enums;
using CefSharp.Structs;

namespace CallaVia.Studio.Browser.Windows;

/// <summary>
/// Asks CEF for 48 kHz stereo, interleaves its planar float packets and hands them to the engine;
/// stream starts, stops and errors are reported as boundaries.
/// </summary>
internal sealed unsafe class BrowserAudioHandler(CefBrowserEngine engine) : IAudioHandler, IDisposable
{
    private const int SampleRate = 48000;
    private readonly ObserverNotificationAdmission.Epoch _epoch = engine.CallbackEpoch;
    /// <summary>
    /// Grows when a packet needs more room and is reused across packets; it never shrinks.
    /// </summary>
    private float[] _interleaved = [];
    private int _channels;
    private int _sampleRate = SampleRate;
    private volatile bool _disposed;

    public bool GetAudioParameters(IWebBrowser chromiumWebBrowser, IBrowser browser, ref AudioParameters parameters)
    {
        parameters.ChannelLayout = ChannelLayout.LayoutStereo;
        parameters.SampleRate = SampleRate;
        // False once disposed, so CEF cancels capture of a new stream.
        return !_disposed;
    }

    public void OnAudioStreamStarted(IWebBrowser chromiumWebBrowser, IBrowser browser, AudioParameters parameters, int channels)
    {
        _channels = channels;
        _sampleRate = parameters.SampleRate;
        Boundary();
    }

    public void OnAudioStreamPacket(IWebBrowser chromiumWebBrowser, IBrowser browser, nint data, int noOfFrames, long pts)
    {
        // Read once so the guard and both loops use the same count.
        var channels = _channels;
        if (_disposed || data == nint.Zero || noOfFrames <= 0 || channels <= 0 || !engine.TryEnterObserverNotification(_epoch))
        {
            return;
        }

        try
        {
            // CEF delivers one float plane per channel.
            var planes = (float**)data;
            // An overflowing product throws here rather than sizing a short buffer, and the
            // finally block still exits admission; 480 frames of stereo need 960 samples.
            var samples = checked(noOfFrames * channels);
            if (_interleaved.Length < samples)
            {
                _interleaved = new float[samples];
            }
            for (var channel = 0; channel < channels; channel++)
            {
                var plane = planes[channel];
                for (var frame = 0; frame < noOfFrames; frame++)
                {
                    // Frame-major order: with 2 channels, frame 3 of channel 1 lands at index 7.
                    _interleaved[frame * channels + channel] = plane[frame];
                }
            }
            // The pointer is valid only during OnAudioPacket, so the engine must copy what it
            // keeps.
            fixed (float* interleaved = _interleaved)
            {
                engine.OnAudioPacket((nint)interleaved, noOfFrames, channels, _sampleRate, pts);
            }
        }
        finally
        {
            engine.ExitObserverNotification();
        }
    }

    public void OnAudioStreamStopped(IWebBrowser chromiumWebBrowser, IBrowser browser) => Boundary();

    public void OnAudioStreamError(IWebBrowser chromiumWebBrowser, IBrowser browser, string errorMessage)
    {
        Trace.TraceWarning($"[{nameof(BrowserAudioHandler)}] CEF audio stream error: {errorMessage}");
        Boundary();
    }

    private void Boundary()
    {
        if (_disposed || !engine.TryEnterObserverNotification(_epoch))
        {
            return;
        }

        try
        {
            engine.OnAudioStreamBoundary();
        }
        finally
        {
            engine.ExitObserverNotification();
        }
    }

    public void Dispose() => _disposed = true;
}
