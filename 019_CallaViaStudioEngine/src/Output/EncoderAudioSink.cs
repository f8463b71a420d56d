/*
 * Sends mixer audio to encoders on each Emit call. Program mode sends one buffer, the selected bus
 * or else the program mix, to a single encoder, and track mode sends track i to encoder i. Every
 * frame in one call gets the same offset-adjusted timestamp. When a failure callback exists, an
 * encoder exception is recorded as the terminal cause, logged, passed to the callback and still
 * rethrown. Later Emit calls skip encoding and only retry the callback, until one call to it
 * returns without throwing.
 */
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Sends each track's float-32 PCM buffer, or the selected program/bus buffer,
/// to its corresponding audio encoder.
///
/// This sink supplies the track index, output timestamp, and PTS offset
/// compensation.  Encoder failures are routed to the terminal failure callback
/// at most once per successful delivery.
/// </summary>
public sealed class EncoderAudioSink : IAudioOutputSink, IAudioOutputTerminalSink
{
    private readonly IAudioEncoder[] _encoders;
    private readonly long _ptsOffsetNs;
    private readonly Action<Exception>? _terminalFailure;
    private readonly Action _audioFrameEncoded;
    /// <summary>
    /// First recorded failure; once set, it is never replaced and Emit stops encoding.
    /// </summary>
    private Exception? _terminalFailureCause;
    /// <summary>
    /// 0 means not yet delivered, -1 means a callback call is in progress, and 1 means delivered.
    /// </summary>
    private int _terminalFailureReported;
    /// <summary>
    /// Counts callback throws, only to throttle logging.
    /// </summary>
    private int _terminalCallbackFailureCount;
    private readonly bool _useCanonicalProgramBus;
    private readonly CallaVia.Studio.Domain.Audio.AudioOutputSelection? _selection;

    internal string? SelectedBusId => _selection?.BusId;

    public EncoderAudioSink(
        IAudioEncoder[] trackEncoders,
        long ptsOffsetNs,
        Action<Exception>? terminalFailure = null)
        : this(trackEncoders, ptsOffsetNs, () => { }, terminalFailure)
    {
    }

    public EncoderAudioSink(
        IAudioEncoder[] trackEncoders,
        long ptsOffsetNs,
        Action audioFrameEncoded,
        Action<Exception>? terminalFailure = null)
        : this(trackEncoders, ptsOffsetNs, audioFrameEncoded, terminalFailure, useCanonicalProgramBus: false)
    {
    }

    internal static EncoderAudioSink CreateProgram(
        IAudioEncoder encoder,
        long ptsOffsetNs,
        Action audioFrameEncoded,
        Action<Exception>? terminalFailure = null,
        CallaVia.Studio.Domain.Audio.AudioOutputSelection? selection = null)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        return new EncoderAudioSink(
            [encoder],
            ptsOffsetNs,
            audioFrameEncoded,
            terminalFailure,
            useCanonicalProgramBus: true,
            selection);
    }

    private EncoderAudioSink(
        IAudioEncoder[] trackEncoders,
        long ptsOffsetNs,
        Action audioFrameEncoded,
        Action<Exception>? terminalFailure,
        bool useCanonicalProgramBus,
        CallaVia.Studio.Domain.Audio.AudioOutputSelection? selection = null)
    {
        _encoders = trackEncoders ?? throw new ArgumentNullException(nameof(trackEncoders));
        _ptsOffsetNs = ptsOffsetNs;
        _audioFrameEncoded = audioFrameEncoded ?? throw new ArgumentNullException(nameof(audioFrameEncoded));
        _terminalFailure = terminalFailure;
        _useCanonicalProgramBus = useCanonicalProgramBus;
        _selection = selection;
    }

    /// <summary>
    /// The timestamp sum is checked, so an offset that overflows long throws OverflowException
    /// before any encoder runs.
    /// </summary>
    public void Emit(AudioMixer mixer, long outputTimestampNs)
    {
        // Volatile read pairs with the CompareExchange in ReportTerminalFailure, so a failure
        // stored on another thread stops encoding here.
        var terminalFailure = Volatile.Read(ref _terminalFailureCause);
        if (terminalFailure != null)
        {
            TryReportTerminalFailure(terminalFailure);
            return;
        }

        // Apply the PTS offset to the output timestamp.
        var effectivePtsNs = checked(outputTimestampNs + _ptsOffsetNs);
        // Collects whether any encoder accepted a frame, so the frame-encoded callback runs at
        // most once per Emit, not once per track.
        var encodedAny = false;
        if (_useCanonicalProgramBus)
        {
            // The single program encoder reads the selected bus, or the
            // program buffer when no bus is selected.
            var canonicalBuffer = _selection is null
                ? mixer.GetProgramBuffer()
                : mixer.GetBusBuffer(_selection.BusId);
            // An empty buffer skips the encoder, and the frame-encoded callback does not run for
            // this call.
            if (canonicalBuffer.Length > 0)
                encodedAny = Encode(_encoders[0], canonicalBuffer, effectivePtsNs);
        }
        else
        {
            // Encoders and tracks pair by index; with 3 encoders and 5 tracks only tracks 0 to 2
            // are encoded.
            var trackLimit = Math.Min(_encoders.Length, mixer.TrackCount);
            for (var i = 0; i < trackLimit; i++)
            {
                // A null encoder slot leaves that track unencoded.
                if (_encoders[i] is not { } encoder)
                    continue;

                var trackBuffer = mixer.GetTrackBuffer(i);
                if (trackBuffer.Length > 0)
                    encodedAny |= Encode(encoder, trackBuffer, effectivePtsNs);
            }
        }

        if (encodedAny)
            _audioFrameEncoded();
    }

    private bool Encode(IAudioEncoder encoder, ReadOnlySpan<float> samples, long timestampNs)
    {
        try
        {
            encoder.EncodeFrame(samples, timestampNs);
            return true;
        }
        catch (Exception ex)
        {
            // With no callback the exception propagates and nothing is stored, so later Emit calls
            // keep encoding.
            if (_terminalFailure is null)
                throw;

            // The failure is recorded and reported, yet still rethrown, so the caller of Emit also
            // sees it.
            ReportTerminalFailure(ex);
            throw;
        }
    }

    public void ReportTerminalFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // This method is public, so failures from outside the encoders can also end the output.
        if (_terminalFailure is null)
        {
            // Without a failure route the failure can only be logged.
            DiagnosticsLogger.Error(
                nameof(EncoderAudioSink),
                $"Terminal audio failure has no output route: " +
                $"type={failure.GetType().Name}, hresult=0x{failure.HResult:X8}");
            return;
        }

        // Only the first failure is stored; a later one is logged and reported as that first
        // cause.
        var canonicalFailure = Interlocked.CompareExchange(ref _terminalFailureCause, failure, null)
                               ?? failure;
        DiagnosticsLogger.Error(
            nameof(EncoderAudioSink),
            $"Audio output failed terminally: type={canonicalFailure.GetType().Name}, " +
            $"hresult=0x{canonicalFailure.HResult:X8}");

        TryReportTerminalFailure(canonicalFailure);
    }

    private void TryReportTerminalFailure(Exception failure)
    {
        // Claims the callback by moving 0 to -1; a concurrent or already delivered report returns
        // here.
        if (Interlocked.CompareExchange(ref _terminalFailureReported, -1, 0) != 0)
            return;

        try
        {
            _terminalFailure!(failure);
            Volatile.Write(ref _terminalFailureReported, 1);
        }
        catch (Exception callbackFailure)
        {
            // Resetting to 0 lets the next Emit or report retry the callback.
            Volatile.Write(ref _terminalFailureReported, 0);
            var callbackFailures = Interlocked.Increment(ref _terminalCallbackFailureCount);
            // Logs the 1st, 100th, 200th and later hundredth callback throws, so a callback that
            // keeps throwing cannot flood the log.
            if (callbackFailures == 1 || callbackFailures % 100 == 0)
            {
                DiagnosticsLogger.Error(
                    nameof(EncoderAudioSink),
                    $"Terminal failure callback threw (attempt {callbackFailures}): " +
                    $"type={callbackFailure.GetType().Name}, " +
                    $"hresult=0x{callbackFailure.HResult:X8}");
            }
        }
    }
}
