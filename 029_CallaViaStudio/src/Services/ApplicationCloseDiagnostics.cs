/*
 * Records a capped, numbered trail of application close events and passes each one to a
 * caller-supplied writer, doing nothing unless the instance was created enabled. Under one lock,
 * Record numbers the event, replaces an unsuitable source name and hands the event to the writer.
 * It keeps the event as Last for later reads. A writer exception is swallowed but marks the stored
 * breadcrumb, and every later one, as write-failed.
 */
using Avalonia.Controls;

namespace CallaVia.Studio.Services;

internal sealed record ApplicationCloseBreadcrumb(int Sequence, ApplicationClosePhase Phase, string Source, WindowCloseReason? CloseReason, bool? IsProgrammatic, bool? Cancelled, bool? ExitConfirmed, bool? ConfirmationOpen, bool? ConfirmationResult, bool? ShuttingDown, bool? ShutdownCompleted, bool WriteFailed);

internal sealed class ApplicationCloseDiagnostics
{
    private bool _enabled;
    private Action<ApplicationCloseBreadcrumb> _write;
    /// <summary>
    /// The breadcrumb numbered 32 is recorded with phase Truncated instead of its real phase, and
    /// later calls are ignored.
    /// </summary>
    internal const int MaximumEvents = 32;
    private readonly Lock _gate = new();
    private int _sequence;
    private bool _writeFailed;
    private ApplicationCloseBreadcrumb? _last;
    public ApplicationCloseDiagnostics(bool enabled, Action<ApplicationCloseBreadcrumb> write)
    { _enabled = enabled; _write = write; }
    internal ApplicationCloseBreadcrumb? Last { get { using var scope = _gate.EnterScope(); return _last; } }
    /// <summary>
    /// Only the exact string "1" enables recording; null, "true" or " 1" do not.
    /// </summary>
    internal static bool IsEnabled(string? optIn)
        => string.Equals(optIn, "1", StringComparison.Ordinal);
    internal void Record(ApplicationClosePhase phase, string source, WindowCloseReason? closeReason = null,
        bool? isProgrammatic = null, bool? cancelled = null, bool? exitConfirmed = null,
        bool? confirmationOpen = null, bool? confirmationResult = null,
        bool? shuttingDown = null, bool? shutdownCompleted = null)
    {
        if (!_enabled) return;
        using var scope = _gate.EnterScope();
        if (_sequence >= MaximumEvents) return;
        // ++_sequence is evaluated before the phase argument, so when the counter goes from 31 to
        // 32 the comparison sees 32. WriteFailed here reflects earlier failed writes, not this
        // one.
        var breadcrumb = new ApplicationCloseBreadcrumb(
            ++_sequence,
            _sequence == MaximumEvents ? ApplicationClosePhase.Truncated : phase,
            IsSafeSource(source) ? source : "unattributed",
            closeReason, isProgrammatic, cancelled,
            exitConfirmed, confirmationOpen, confirmationResult,
            shuttingDown, shutdownCompleted, _writeFailed);
        _last = breadcrumb;
        try { _write(breadcrumb); }
        catch
        {
            _writeFailed = true;
            _last = breadcrumb with { WriteFailed = true };
        }
    }
    private static bool IsSafeSource(string source)
    {
        // Allows 1 to 96 ASCII letters, digits, hyphens or underscores; "main-window" passes,
        // while "main window" becomes "unattributed".
        if (source.Length is 0 or > 96) return false;
        foreach (char character in source)
            if (!char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_') return false;
        return true;
    }
}
