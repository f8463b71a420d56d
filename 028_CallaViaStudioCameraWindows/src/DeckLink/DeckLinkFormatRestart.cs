/*
 * Switches a running DeckLink input to a new format in this order: pause, enable the new mode and
 * pixel format with format detection, flush, publish the new values into the session, restart
 * audio and timeline, then start streams. isCurrent is checked before touching the input and again
 * after the flush; if it is false, the method returns false without publishing or starting. A
 * negative HRESULT from any step becomes a COMException, after which StopStreams is tried and the
 * original exception is rethrown, or wrapped with the stop failure in an AggregateException.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Windows.DeckLink.Interop;

namespace CallaVia.Studio.Camera.Windows.DeckLink;

/// <summary>
/// Смена формата посреди потока: pause -> enable format -> flush -> start.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class DeckLinkFormatRestart
{
    /// <summary>
    /// Перезапускает поток в новом формате.
    /// Возвращает <c>false</c>, если сессия больше не текущая.
    /// </summary>
    internal static bool Restart(
        DeckLinkCaptureSession session,
        BMDDisplayMode mode,
        BMDPixelFormat pixelFormat,
        BMDDisplayModeFlags modeFlags,
        DeckLinkInputFrameRate frameRate,
        Func<bool> isCurrent)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frameRate);
        ArgumentNullException.ThrowIfNull(isCurrent);

        // A session without a native input throws before isCurrent is even consulted.
        IDeckLinkInput input = session.Input ?? throw new InvalidOperationException("DeckLink restart has no native input.");
        if (!isCurrent())
        {
            return false;
        }

        try
        {
            RequireSuccess(input.PauseStreams(), "PauseStreams");
            RequireSuccess(input.EnableVideoInput(mode, pixelFormat, BMDVideoInputFlags.EnableFormatDetection), "EnableVideoInput");
            RequireSuccess(input.FlushStreams(), "FlushStreams");
            // If the session stopped being current during the reconfiguration, the method returns
            // here and the streams are left unstarted.
            if (!isCurrent())
            {
                return false;
            }

            // Volatile writes make the new pixel format, flags and frame rate visible to code that
            // reads these session fields with volatile reads.
            Volatile.Write(ref session.PixelFormat, (int)pixelFormat);
            Volatile.Write(ref session.ModeFlags, (int)modeFlags);
            Volatile.Write(ref session.InputFrameRate, frameRate);
            session.Audio.Restart();
            // Audio and timeline state are reset before streams start again in the new format.
            session.Timeline.Restart();
            RequireSuccess(input.StartStreams(), "StartStreams");
            // Counted only after StartStreams succeeds.
            Interlocked.Increment(ref session.StreamStarts);
            return true;
        }
        catch (Exception restart)
        {
            try
            {
                RequireSuccess(input.StopStreams(), "StopStreams");
            }
            catch (Exception stop)
            {
                throw new AggregateException("DeckLink format restart and stream stop failed.", restart, stop);
            }

            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
    }

    private static void RequireSuccess(int status, string operation)
    {
        // Only negative values count as failure; success codes such as S_FALSE pass.
        if (status < 0)
        {
            throw new COMException($"DeckLink {operation} failed (0x{status:X8}).", status);
        }
    }
}
