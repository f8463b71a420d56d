/*
 * Attributes FFmpeg log messages for one native context to an active scope, so callers can turn
 * logged errors into exceptions. Enter claims the instance, resets its flags and pushes it onto a
 * per-thread stack of captures. Observe, given a message's context, level and format, marks only
 * the capture on top of the current thread's stack. Disposing the returned Scope pops it again,
 * which must happen on the entering thread and in reverse order of entry.
 */
using System.Diagnostics;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Shared;

internal sealed class FfmpegNativeErrorCapture
{
    /// <summary>
    /// Top of this thread's capture stack. Each Scope remembers the capture it replaced, so that
    /// capture can be restored.
    /// </summary>
    [ThreadStatic]
    private static FfmpegNativeErrorCapture? s_current;

    private readonly IntPtr _context;
    private readonly string? _confirmationLogFormat;
    /// <summary>
    /// Zero means the capture is free; otherwise it holds the entering thread's managed id. It is
    /// claimed atomically, so an instance is active at most once on any thread.
    /// </summary>
    private int _ownerThreadId;
    /// <summary>
    /// Bumped on each Enter, so a Scope from an earlier entry no longer validates.
    /// </summary>
    private long _generation;
    private bool _hasError;
    private bool _observedConfirmation;

    internal FfmpegNativeErrorCapture(
	IntPtr context,
	string? confirmationLogFormat = null)
    {
        if (context == IntPtr.Zero)
            throw new ArgumentOutOfRangeException(nameof(context));

        _context = context;
        _confirmationLogFormat = confirmationLogFormat;
    }

    internal bool ConfirmationObserved =>
        ReferenceEquals(s_current, this) && _observedConfirmation;

    internal Scope Enter()
    {
        int requestedThread = Environment.CurrentManagedThreadId;
        if (Interlocked.CompareExchange(
		ref _ownerThreadId,
		requestedThread,
		0) != 0)
        {
            throw new InvalidOperationException(
		"Native error capture is already active.");
        }

        try
        {
            // Errors can only be seen if FFmpeg's log level lets them through. On any failure, the
            // catch releases ownership so the instance can be entered again.
            if (ffmpeg.av_log_get_level() < ffmpeg.AV_LOG_ERROR)
            {
                throw new InvalidOperationException(
		    "Native error capture requires FFmpeg error logging to be enabled.");
            }

            long generation =
		unchecked(Interlocked.Increment(ref _generation));
            _hasError = false;
            _observedConfirmation = false;
            var previous = s_current;
            s_current = this;
            WriteVerbose(
		$"Entered context=0x{_context.ToInt64():x} generation={generation}");
            return new Scope(this, previous, generation);
        }
        catch
        {
            Volatile.Write(ref _ownerThreadId, 0);
            throw;
        }
    }

    internal static void Observe(
	IntPtr context,
	int level,
	string? format = null)
    {
        var capture = s_current;
        if (capture is null || capture._context != context)
            return;

        // FFmpeg levels grow less severe as numbers rise, so this flags anything at error severity
        // or worse.
        if (level <= ffmpeg.AV_LOG_ERROR)
            capture._hasError = true;

        // Confirmation needs an exact ordinal match of the format string; without a configured
        // format, it is never set.
        if (capture._confirmationLogFormat is not null &&
	    string.Equals(
		capture._confirmationLogFormat,
		format,
		StringComparison.Ordinal))
        {
            capture._observedConfirmation = true;
        }
    }

    internal void ThrowIfError()
    {
        // Flags are ignored while this capture is not on top of the current thread's stack.
        if (ReferenceEquals(s_current, this) && _hasError)
        {
            throw new InvalidOperationException(
		"FFmpeg reported a native error during the active encoder operation.");
        }
    }

    private void ValidateScope(long generation)
    {
        if (Volatile.Read(ref _ownerThreadId) != Environment.CurrentManagedThreadId ||
	    Interlocked.Read(ref _generation) != generation ||
	    !ReferenceEquals(s_current, this))
        {
            throw new InvalidOperationException(
		"Native error capture scopes require their original thread, generation and LIFO order.");
        }
    }

    private void Exit(FfmpegNativeErrorCapture? previous, long generation)
    {
        // Ownership already released at the same generation means this scope was already disposed,
        // so a second Dispose does nothing. A stale scope whose generation has since moved on
        // fails validation instead.
        if (Volatile.Read(ref _ownerThreadId) == 0 &&
	    Interlocked.Read(ref _generation) == generation)
        {
            return;
        }

        ValidateScope(generation);
        s_current = previous;
        Volatile.Write(ref _ownerThreadId, 0);
    }

    [Conditional("DEBUG_VERBOSE")]
    private static void WriteVerbose(string message) =>
        Console.WriteLine($"[FfmpegNativeErrorCaptureVerbose] {message}");

    /// <summary>
    /// A default Scope has no owner, so its Dispose and ThrowIfError do nothing.
    /// </summary>
    internal readonly struct Scope : IDisposable
    {
        private readonly FfmpegNativeErrorCapture? _owner;
        private readonly FfmpegNativeErrorCapture? _previous;
        private readonly long _generation;

        internal Scope(
	    FfmpegNativeErrorCapture owner,
	    FfmpegNativeErrorCapture? previous,
	    long generation)
        {
            _owner = owner;
            _previous = previous;
            _generation = generation;
        }

        /// <summary>
        /// Reports an error only for the exact still-active scope. Nested
        /// captures therefore cannot attribute outer errors to inner operations.
        /// </summary>
        internal void ThrowIfError()
        {
            if (_owner is null)
                return;

            _owner.ValidateScope(_generation);
            _owner.ThrowIfError();
        }

        public void Dispose() => _owner?.Exit(_previous, _generation);
    }
}
