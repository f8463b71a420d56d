/*
 * Routes managed exceptions into one ManagedCrashObserver from four paths: AppDomain unhandled
 * exceptions, unobserved task exceptions, explicit Avalonia dispatcher calls and explicit
 * top-level calls. ManagedCrashHooks subscribes to the two runtime events through an
 * IManagedCrashEventSource. Dispose unsubscribes only once, and afterwards every entry point stops
 * reporting. The observer stops writing non-fatal reports after 64 per process. It lets only one
 * fatal report be written at a time, and a failed fatal write leaves the slot open for a later
 * attempt. Exceptions from the writer become failure results, and the event handlers also swallow
 * their own failures, so observing never throws back into the runtime's crash path.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Wraps a non-Exception object raised through AppDomain.UnhandledException so the observer, which
/// only accepts Exception, can still record the payload's type.
/// </summary>
internal sealed class NonExceptionUnhandledPayloadException : Exception
{
    public NonExceptionUnhandledPayloadException(Type payloadType)
        : base($"AppDomain.UnhandledException received non-Exception payload type '{payloadType.FullName ?? payloadType.Name}'.")
    {
        // FullName can be null for some types, so the short name is used in that case.
        PayloadType = payloadType.FullName ?? payloadType.Name;
    }

    public string PayloadType { get; }
}

/// <summary>
/// Trace-scoped managed fatal/non-fatal crash observer.  All successful reports use
/// <see cref="EmergencyCrashReportWriter"/>'s bounded publication protocol; no hook writes a fixed filename directly.
/// </summary>
internal sealed class ManagedCrashHooks : IDisposable
{
    private readonly ManagedCrashObserver _observer;
    private readonly IManagedCrashEventSource _eventSource;
    /// <summary>
    /// 0 while active and 1 after Dispose; it is written once with Interlocked.Exchange, and every
    /// entry point checks it with Volatile.Read.
    /// </summary>
    private int _disposed;

    private ManagedCrashHooks(ManagedCrashObserver observer, IManagedCrashEventSource eventSource)
    {
        _observer = observer;
        _eventSource = eventSource;
    }

    public static ManagedCrashHooks Install(string reportDirectoryPath) =>
        Install(new ManagedCrashObserver(reportDirectoryPath), RuntimeManagedCrashEventSource.Instance);

    /// <summary>
    /// The hooks are returned only after Subscribe succeeds; if Subscribe throws, the caller gets
    /// the exception and no instance.
    /// </summary>
    internal static ManagedCrashHooks Install(ManagedCrashObserver observer, IManagedCrashEventSource eventSource)
    {
        ArgumentNullException.ThrowIfNull(observer);
        ArgumentNullException.ThrowIfNull(eventSource);

        var hooks = new ManagedCrashHooks(observer, eventSource);
        // Unsubscribe later builds new delegates from the same methods on the same instance; these
        // compare equal, so removal matches this subscription.
        eventSource.Subscribe(hooks.OnUnhandledException, hooks.OnUnobservedTaskException);
        return hooks;
    }

    /// <summary>Observes an exception only after the Avalonia implementation has actually tagged it.</summary>
    public EmergencyCrashReportResult ObserveAvaloniaDispatcher(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return Volatile.Read(ref _disposed) == 0
            ? _observer.Observe(ManagedCrashKind.AvaloniaDispatcherUnhandled, exception, isTerminating: true)
            : new EmergencyCrashReportResult(false, "managed_crash_hooks_disposed");
    }

    /// <summary>Observes a top-level backstop exception; ordering proof is deliberately outside this API.</summary>
    public EmergencyCrashReportResult ObserveTopLevel(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return Volatile.Read(ref _disposed) == 0
            ? _observer.Observe(ManagedCrashKind.TopLevel, exception, isTerminating: true)
            : new EmergencyCrashReportResult(false, "managed_crash_hooks_disposed");
    }

    public void Dispose()
    {
        // Only the first Dispose call sees 0, so concurrent or repeated calls unsubscribe exactly
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _eventSource.Unsubscribe(OnUnhandledException, OnUnobservedTaskException);
    }

    private void OnUnhandledException(object sender, System.UnhandledExceptionEventArgs eventArgs)
    {
        // An event that is already being raised can still arrive after Dispose, so the flag is
        // checked again here.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        try
        {
            // ExceptionObject need not be an Exception; a null payload is reported with the type
            // object.
            Exception exception = eventArgs.ExceptionObject as Exception ??
                new NonExceptionUnhandledPayloadException(eventArgs.ExceptionObject?.GetType() ?? typeof(object));
            // The runtime's IsTerminating is passed through, so a non-terminating AppDomain event
            // counts against the non-fatal budget.
            _observer.Observe(ManagedCrashKind.AppDomainUnhandled, exception, eventArgs.IsTerminating);
        }
        catch (Exception)
        {
        }
    }

    private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs eventArgs)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        try
        {
            // Unobserved task exceptions are always treated as non-fatal.
            _observer.Observe(ManagedCrashKind.UnobservedTask, eventArgs.Exception, isTerminating: false);
        }
        catch (Exception)
        {
        }
    }

    private sealed class RuntimeManagedCrashEventSource : IManagedCrashEventSource
    {
        public static RuntimeManagedCrashEventSource Instance { get; } = new();

        private RuntimeManagedCrashEventSource() { }

        public void Subscribe(
            System.UnhandledExceptionEventHandler unhandled,
            EventHandler<UnobservedTaskExceptionEventArgs> unobservedTask)
        {
            // If the second subscription throws, the first one is removed so a failed Subscribe
            // leaves no half-installed handler.
            AppDomain.CurrentDomain.UnhandledException += unhandled;
            try
            {
                TaskScheduler.UnobservedTaskException += unobservedTask;
            }
            catch
            {
                AppDomain.CurrentDomain.UnhandledException -= unhandled;
                throw;
            }
        }

        public void Unsubscribe(
            System.UnhandledExceptionEventHandler unhandled,
            EventHandler<UnobservedTaskExceptionEventArgs> unobservedTask)
        {
            // Handlers are removed in the reverse order of Subscribe.
            TaskScheduler.UnobservedTaskException -= unobservedTask;
            AppDomain.CurrentDomain.UnhandledException -= unhandled;
        }
    }
}

internal sealed class ManagedCrashObserver
{
    internal const int MaximumNonFatalReportsPerProcess = 64;

    private readonly string _reportDirectoryPath;
    private readonly Func<string, ManagedCrashKind, Exception, bool, EmergencyCrashReportResult> _writeReport;
    /// <summary>
    /// 0 means no fatal report exists or the last one failed, 1 means a write is in progress, and 2
    /// means a report was published.
    /// </summary>
    private int _fatalState;
    /// <summary>
    /// Counts every non-fatal observation, including suppressed ones, so the warning below fires
    /// only once.
    /// </summary>
    private int _nonFatalObservationCount;

    public ManagedCrashObserver(string reportDirectoryPath)
        : this(reportDirectoryPath, EmergencyCrashReportWriter.TryWrite)
    {
    }

    internal ManagedCrashObserver(
        string reportDirectoryPath,
        Func<string, ManagedCrashKind, Exception, bool, EmergencyCrashReportResult> writeReport)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reportDirectoryPath);
        ArgumentNullException.ThrowIfNull(writeReport);

        _reportDirectoryPath = reportDirectoryPath;
        _writeReport = writeReport;
    }

    public EmergencyCrashReportResult Observe(ManagedCrashKind kind, Exception exception, bool isTerminating)
    {
        ArgumentNullException.ThrowIfNull(exception);

        if (!isTerminating)
        {
            // Example: the 64th call gets count 64 and writes; the 65th logs the warning and
            // returns the budget-exceeded result; the 66th and later only return that result.
            int count = Interlocked.Increment(ref _nonFatalObservationCount);
            if (count == MaximumNonFatalReportsPerProcess + 1)
            {
                Trace.TraceWarning($"Managed crash non-fatal report budget exhausted; further reports are suppressed.");
            }

            return count <= MaximumNonFatalReportsPerProcess
                ? WriteIsolated(kind, exception, false)
                : new EmergencyCrashReportResult(false, "nonfatal_report_budget_exceeded");
        }

        // The compare-exchange claims the fatal slot; a concurrent or later fatal call reads 1 or
        // 2 and gets the matching reason without writing.
        int previous = Interlocked.CompareExchange(ref _fatalState, 1, 0);
        if (previous != 0)
        {
            return new EmergencyCrashReportResult(
                false,
                previous == 1 ? "fatal_report_already_in_progress" : "fatal_report_already_published");
        }

        EmergencyCrashReportResult result = WriteIsolated(kind, exception, isTerminating: true);
        // Success moves the state to 2 and locks out further fatal reports; failure returns it to
        // 0 so a later fatal observation can try again.
        Volatile.Write(ref _fatalState, result.IsSuccess ? 2 : 0);
        return result;
    }

    private EmergencyCrashReportResult WriteIsolated(ManagedCrashKind kind, Exception exception, bool isTerminating)
    {
        try
        {
            return _writeReport(_reportDirectoryPath, kind, exception, isTerminating);
        }
        catch (Exception writerException)
        {
            // A throwing writer becomes a failure result that carries the thrown exception's
            // HResult, so callers never see the writer's exception.
            return new EmergencyCrashReportResult(false, "crash_observer_sink_failed", null, writerException.HResult);
        }
    }
}
