using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Windows.DeckLink.Interop;

namespace CallaVia.Studio.Camera.Windows.DeckLink;

/// <summary>Frame rate reported by the input as a frame duration over a time scale.</summary>
internal sealed record DeckLinkInputFrameRate(long FrameDuration, long TimeScale);

/// <summary>One physical DeckLink input owned by a single capture session, with its audio ingest and the
/// admission and retirement state of its SDK callbacks. The input is identified by a string key.</summary>
[SupportedOSPlatform("windows")]
sealed class DeckLinkCaptureSession
{
    /// <summary>
    /// Keyed ordinally by input key; an entry is removed only when its own session completes
    /// retirement, so a failed or timed-out session keeps the key.
    /// </summary>
    static readonly Dictionary<string, DeckLinkCaptureSession> Owners = new(StringComparer.Ordinal);
    static long s_nextAudioGeneration;
    readonly object _gate = new();
    static readonly object RetirementGate = new();
    Action? _release;
    bool _accepting = true;
    volatile bool _retiring;
    Task? _retirementWorker;
    bool _cleanupCompleted;
    bool _cleanupFailed;
    int _callbacks;
    internal CaptureHealth Health { get; } = new();
    internal CameraFrameTimeline Timeline { get; } = new();

    internal DeckLinkCaptureSession(
        string key,
        IDeckLinkInput input,
        Action release,
        int capturedAudioChannels = 2,
        int selectedAudioPair = 0)
    {
        // Each session takes a fresh audio generation from a process-wide counter, so two sessions
        // on the same key never share a generation number.
        Audio = new(NextAudioGeneration, capturedAudioChannels, selectedAudioPair);
        Key = key;
        Input = input;
        _release = release;
        lock (RetirementGate)
        {
            // One hardware input can feed only one logical camera. A failed cleanup remains a permanent owner,
            // so a replacement can never receive frames from the earlier session.
            if (!Owners.TryAdd(key, this))
                throw new InvalidOperationException($"DeckLink {key}: this physical input still belongs to another session.");
            // A cleanup timeout is not a release of the SDK, audio sink, or callback ownership. Keeping this
            // session registered is what blocks reuse of the input until the retirement is resolved.
            Diagnostics = CameraNativeRetirementDiagnostics.Register(CameraNativeBackend.DeckLink);
        }
    }

    internal string Key { get; }
    internal CameraNativeRetirementRegistration Diagnostics { get; }
    internal IDeckLinkInput Input { get; }

    /// <summary>
    /// Callers that get true must call ExitCallback exactly once; the count is what retirement
    /// waits to reach zero before stopping the SDK.
    /// </summary>
    internal bool TryEnterCallback()
    {
        lock (_gate)
        {
            if (!_accepting)
                return false;
            _callbacks++;
            return true;
        }
    }

    internal void ExitCallback()
    {
        lock (_gate)
        {
            _callbacks--;
            // Wakes the retirement worker, which waits on the same gate for the callback count to
            // drop to zero.
            System.Threading.Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Closing admission alone does not drain or stop anything; already admitted callbacks still
    /// run to their exit.
    /// </summary>
    internal void CloseAdmission()
    {
        lock (_gate)
            _accepting = false;
    }

    /// <summary>Closes admission, then waits for previously admitted callbacks to drain.
    /// Only after that does it detach callbacks and drop this session's SDK references.</summary>
    internal bool Retire(int timeoutMs)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(timeoutMs);
        // Deadline is absolute, so repeated wakeups do not extend it; with timeoutMs 0 the loop
        // returns false at once unless cleanup already finished.
        var deadline = Environment.TickCount64 + timeoutMs;
        lock (_gate)
        {
            _accepting = false;
            // Only the first call starts the worker; later calls just wait again on the same
            // outcome with their own timeout.
            if (!_retiring)
            {
                _retiring = true;
                Diagnostics.SetStage(CameraNativeRetirementStage.WaitingForDrain);
                try
                {
                    _retirementWorker = NativeCaptureRetirementWorker.Start(
                        RunRetirement,
                        CompleteRetirement,
                        MarkFailed,
                        () => Diagnostics.SetStage(CameraNativeRetirementStage.OwnershipQuarantined));
                }
                catch (Exception ex)
                {
                    // Windows may refuse the temporary native shutdown thread. Keep this fail-closed
                    // session as its owner and publish the same typed exception through the shared facade.
                    _cleanupFailed = true;
                    Diagnostics.Quarantine(ex);
                    Trace.TraceError($"[DeckLinkCaptureSession] {Key}: retirement executor could not start: {ex}");
                }
            }

            // Returning false on timeout leaves the worker running, so a later Retire call can
            // still observe completion.
            while (!_cleanupCompleted && !_cleanupFailed)
            {
                var remaining = deadline - Environment.TickCount64;
                if (remaining <= 0)
                {
                    Diagnostics.RecordTimeout();
                    return false;
                }
                // Clamped because Monitor.Wait takes an int; remaining is a long from TickCount64.
                System.Threading.Monitor.Wait(_gate, (int)Math.Min(remaining, int.MaxValue));
            }
            // A faulted SDK cannot prove a clean teardown: keeping ownership remains permanently fail-closed.
            return _cleanupCompleted;
        }
    }

    /// <summary>A new session must not take over an input while the previous owner is still retiring it.</summary>
    internal static bool HasUnresolvedRetirement(string key)
    {
        // A completed retirement removes the owner, so only a session still registered and
        // retiring is reported here.
        lock (RetirementGate)
            return Owners.TryGetValue(key, out var owner) && owner._retiring;
    }

    internal static bool HasOwner(string key)
    {
        lock (RetirementGate)
            return Owners.ContainsKey(key);
    }

    internal volatile bool AudioEnabled;
    internal DeckLinkAudioIngest Audio { get; }
    internal int ActiveConnection;
    internal int PixelFormat;
    internal int ModeFlags;
    internal int StreamStarts;
    internal DeckLinkInputFrameRate? InputFrameRate;
    internal string? FormatFailure;
    internal int CapturedAudioChannels => Audio.CapturedChannels;

    internal bool IsAccepting { get { lock (_gate) return _accepting; } }
    internal Task? RetirementWorker { get { lock (_gate) return _retirementWorker; } }

    static long NextAudioGeneration() => Interlocked.Increment(ref s_nextAudioGeneration);

    void RunRetirement()
    {
        // Admission is already closed before this runs, so the count can only fall and this wait
        // ends once admitted callbacks exit.
        lock (_gate)
            while (_callbacks != 0)
                System.Threading.Monitor.Wait(_gate);
        // The SDK is stopped on the retirement worker with no managed lock held.
        if (Input is { } input)
        {
            Diagnostics.SetStage(CameraNativeRetirementStage.StoppingSdk);
            DeckLinkVideoSource.StopInput(input);
        }

        // Resources are released only after the SDK callback source can no longer feed them.
        Diagnostics.SetStage(CameraNativeRetirementStage.ReleasingNativeResources);
        // Null after completion; the release action is invoked at most once per successful
        // retirement.
        _release?.Invoke();
    }

    void CompleteRetirement()
    {
        // Owner removal happens before the completion flag is set, so a waiter woken by Retire
        // sees the input already free for a new session.
        lock (RetirementGate)
        {
            // Only the owner may be removed.
            if (Owners.TryGetValue(Key, out var owner) && ReferenceEquals(owner, this))
                Owners.Remove(Key);
            Diagnostics.Complete();
        }
        lock (_gate)
        {
            _release = null;
            _cleanupCompleted = true;
            System.Threading.Monitor.PulseAll(_gate);
        }
    }

    void MarkFailed(Exception error)
    {
        lock (_gate)
        {
            // Setting this ends the wait loop in Retire, which then returns false because cleanup
            // never completed.
            _cleanupFailed = true;
            // The fail-closed owner entry stays registered, so the input remains quarantined.
            Diagnostics.Quarantine(error);
            System.Threading.Monitor.PulseAll(_gate);
        }
    }
}
