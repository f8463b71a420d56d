/*
 * Forwards Serilog events, tagged with the epoch fixed at construction, to a
 * RuntimeDiagnosticLogSource. It also reduces a LogEvent to a diagnostic entry that leaves out the
 * rendered message. Emit reports a null event, or any exception thrown by the source, as a
 * producer failure instead of passing it back into Serilog.
 */
using System;
using Serilog.Core;
using Serilog.Events;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>Forwards Serilog events to a diagnostic log source.</summary>
internal sealed class RuntimeDiagnosticLogSink : ILogEventSink
{
    /// <summary>
    /// Metadata compares these exact strings ordinally; any other template text is classified as
    /// Other.
    /// </summary>
    private const string MessageTemplate = "[{Component}] {Message}";
    private const string ErrorTemplate = "[{Component}] {ErrorMessage}";
    private RuntimeDiagnosticLogSource _source;
    private Guid _epoch;

    public RuntimeDiagnosticLogSink(RuntimeDiagnosticLogSource source, Guid epoch)
    {
        _source = source;
        _epoch = epoch;
    }

    public void Emit(LogEvent logEvent)
    {
        try
        {
            if (logEvent == null)
                _source.ReportProducerFailure(RuntimeDiagnosticLogFailure.ProducerFailed);
            else
                _source.Emit(_epoch, logEvent);
        }
        catch
        {
            _source.ReportProducerFailure(RuntimeDiagnosticLogFailure.ProducerFailed);
        }
    }

    internal static RuntimeDiagnosticLogEvent Metadata(LogEvent logEvent, long now)
    {
        string template = logEvent.MessageTemplate.Text;
        RuntimeDiagnosticTemplateFamily family = string.Equals(template, MessageTemplate, StringComparison.Ordinal)
            ? RuntimeDiagnosticTemplateFamily.Message
            : string.Equals(template, ErrorTemplate, StringComparison.Ordinal)
                ? RuntimeDiagnosticTemplateFamily.Error
                : RuntimeDiagnosticTemplateFamily.Other;
        RuntimeDiagnosticComponent component = RuntimeDiagnosticComponent.Other;
        // Component counts only if it is exactly a ScalarValue holding a string of at most 32
        // characters; for example, "AudioMixer" maps to AudioMixer, while a longer or non-string
        // value stays Other.
        if (logEvent.Properties.TryGetValue("Component", out LogEventPropertyValue? componentProperty) &&
            componentProperty?.GetType() == typeof(ScalarValue) &&
            ((ScalarValue)componentProperty).Value is string rawComponent && rawComponent.Length <= 32)
        {
            component = rawComponent switch
            {
                "FFmpeg" => RuntimeDiagnosticComponent.FFmpeg,
                "RecordingService" => RuntimeDiagnosticComponent.RecordingService,
                "AudioMixer" => RuntimeDiagnosticComponent.AudioMixer,
                "MCP" => RuntimeDiagnosticComponent.Mcp,
                "Logger" => RuntimeDiagnosticComponent.Logger,
                _ => RuntimeDiagnosticComponent.Other
            };
        }
        (string? type, int? hr) = ExceptionMetadata(logEvent.Exception);
        // The event timestamp is converted to UTC and now is stored separately; the leading
        // argument is 0 for every event built here.
        return new RuntimeDiagnosticLogEvent(0, logEvent.Timestamp.ToUniversalTime(), now, logEvent.Level,
            family, component, logEvent.Exception != null, type, hr, RuntimeDiagnosticEventOrigin.Serilog);
    }

    internal static (string? Type, int? HResult) ExceptionMetadata(Exception? error)
    {
        if (error == null)
            return (null, null);
        string type = error.GetType().Name;
        // A type name is kept only if it has 1 to 128 characters, all ASCII letters, digits,
        // underscores or backticks; for example, List`1 passes, but a name with a non-ASCII letter
        // becomes the placeholder, and HResult is returned either way.
        bool safe = type.Length is > 0 and <= 128;
        for (int i = 0; safe && i < type.Length; i++)
        {
            char c = type[i];
            safe = char.IsAsciiLetterOrDigit(c) || c == '_' || c == '`';
        }
        return (safe ? type : "[opaque-exception-type]", error.HResult);
    }
}
