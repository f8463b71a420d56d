using Avalonia;
using Avalonia.Logging;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

/// <summary>
/// An Avalonia log sink placed in front of the application's sink: every event still reaches the
/// previous sink, and binding-area events are offered, as metadata only (template, level, source
/// and property types, a weak target), to the captures subscribed at that moment. Message values
/// never leave the sink.
/// </summary>
internal sealed class McpAvaloniaBindingLogSource : ILogSink
{
    private static readonly Lock InstallGate = new();
    private static McpAvaloniaBindingLogSource? s_current;
    private readonly ILogSink? _next;
    private readonly Lock _gate = new();
    private Lease[] _leases = [];

    private McpAvaloniaBindingLogSource(ILogSink? next) => _next = next;

    internal static McpAvaloniaBindingLogSource? Current => Volatile.Read(ref s_current);

    /// <summary>
    /// False once another sink replaced this one, so binding events no longer pass through it.
    /// </summary>
    internal bool IsAttached => ReferenceEquals(Logger.Sink, this);

    /// <summary>
    /// Idempotent: a second call, or a sink already installed, leaves the chain as it is.
    /// </summary>
    internal static void Install()
    {
        using (InstallGate.EnterScope())
        {
            if (s_current is not null && ReferenceEquals(Logger.Sink, s_current)) return;
            var source = new McpAvaloniaBindingLogSource(Logger.Sink);
            Logger.Sink = source;
            Volatile.Write(ref s_current, source);
        }
    }

    internal Lease Subscribe(Action<Metadata> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        var lease = new Lease(this, callback);
        using (_gate.EnterScope()) _leases = [.. _leases, lease];
        return lease;
    }

    public bool IsEnabled(LogEventLevel level, string area) =>
        area == LogArea.Binding && Volatile.Read(ref _leases).Length > 0 || (_next?.IsEnabled(level, area) ?? false);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
        Log(level, area, source, messageTemplate, []);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        if (_next?.IsEnabled(level, area) == true) _next.Log(level, area, source, messageTemplate, propertyValues);
        if (area != LogArea.Binding) return;
        var leases = Volatile.Read(ref _leases);
        if (leases.Length == 0) return;
        var target = propertyValues.OfType<AvaloniaObject>().FirstOrDefault() ?? source as AvaloniaObject;
        var property = propertyValues.OfType<AvaloniaProperty>().FirstOrDefault();
        var metadata = new Metadata(
            new WeakReference<AvaloniaObject>(target!),
            McpUiSafeValue.Text(messageTemplate),
            level.ToString(),
            source is null ? null : McpUiSafeValue.TypeName(source.GetType()),
            property?.Name,
            property is null ? null : McpUiSafeValue.TypeName(property.OwnerType));
        foreach (var lease in leases) lease.Deliver(metadata);
    }

    private void Remove(Lease lease)
    {
        using (_gate.EnterScope()) _leases = [.. _leases.Where(item => !ReferenceEquals(item, lease))];
    }

    /// <summary>
    /// The metadata of one binding event; Target is weak and may be empty.
    /// </summary>
    internal sealed record Metadata(
        WeakReference<AvaloniaObject> Target,
        string TemplateKind,
        string Level,
        string? SourceType,
        string? PropertyName,
        string? OwnerType);

    /// <summary>
    /// One subscription. After Retire no new callback starts; Drain completes once the callbacks
    /// already running have returned.
    /// </summary>
    internal sealed class Lease
    {
        private readonly McpAvaloniaBindingLogSource _owner;
        private readonly Action<Metadata> _callback;
        private readonly Lock _gate = new();
        private readonly TaskCompletionSource _drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _running;
        private bool _retired;

        internal Lease(McpAvaloniaBindingLogSource owner, Action<Metadata> callback)
        {
            _owner = owner;
            _callback = callback;
        }

        internal Task Drain => _drained.Task;

        /// <summary>
        /// A callback threw; the subscription is then retired and delivers nothing more.
        /// </summary>
        internal bool CallbackFailed { get; private set; }

        internal void Retire()
        {
            _owner.Remove(this);
            using (_gate.EnterScope())
            {
                _retired = true;
                if (_running == 0) _drained.TrySetResult();
            }
        }

        internal void Deliver(Metadata metadata)
        {
            using (_gate.EnterScope())
            {
                if (_retired) return;
                _running++;
            }
            try { _callback(metadata); }
            catch (Exception)
            {
                // A log sink must not throw into Avalonia's logging path.
                CallbackFailed = true;
                _owner.Remove(this);
                using (_gate.EnterScope()) _retired = true;
            }
            finally
            {
                using (_gate.EnterScope())
                    if (--_running == 0 && _retired) _drained.TrySetResult();
            }
        }
    }
}
