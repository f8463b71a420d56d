/*
 * Wraps another IImportDiagnostics so that every call is still forwarded to it. Warnings and
 * errors are also kept as DocumentImportDiagnostic records, and Snapshot copies those records out
 * for the import result. Debug and information calls pass straight through and are not stored.
 */
using CallaVia.Studio.Services.DocumentImport.Parsing;

namespace CallaVia.Studio.Services.DocumentImport;

public enum DocumentImportDiagnosticSeverity { Information, Warning, Error }
public sealed record DocumentImportDiagnostic(DocumentImportDiagnosticSeverity Severity, string Message);

internal sealed class DocumentImportDiagnostics : IImportDiagnostics
{
    private IImportDiagnostics _inner;
    /// <summary>
    /// Once 1000 records are held, further warnings and errors are no longer stored, but they are
    /// still forwarded and warnings still raise WarningCount.
    /// </summary>
    private const int MaximumMessages = 1000;
    private readonly List<DocumentImportDiagnostic> _messages = [];
    public DocumentImportDiagnostics(IImportDiagnostics inner) => _inner = inner;
    /// <summary>
    /// Counts calls to both LogWarning overloads, including those past the stored-record cap;
    /// LogError does not raise it.
    /// </summary>
    internal int WarningCount { get; private set; }
    internal IReadOnlyList<DocumentImportDiagnostic> Snapshot() => [.. _messages];
    public void LogDebug(string messageTemplate, params object?[] args) => _inner.LogDebug(messageTemplate, args);
    public void LogInformation(string messageTemplate, params object?[] args) => _inner.LogInformation(messageTemplate, args);
    public void LogWarning(string messageTemplate, params object?[] args)
    { WarningCount++; Add(DocumentImportDiagnosticSeverity.Warning, messageTemplate, args); _inner.LogWarning(messageTemplate, args); }
    public void LogWarning(Exception exception, string messageTemplate, params object?[] args)
    { WarningCount++; Add(DocumentImportDiagnosticSeverity.Warning, messageTemplate, args, exception); _inner.LogWarning(exception, messageTemplate, args); }
    public void LogError(Exception exception, string messageTemplate, params object?[] args)
    { Add(DocumentImportDiagnosticSeverity.Error, messageTemplate, args, exception); _inner.LogError(exception, messageTemplate, args); }
    private void Add(DocumentImportDiagnosticSeverity severity, string template, object?[] args, Exception? error = null)
    {
        if (_messages.Count >= MaximumMessages) return;
        // When an exception is given, its Message is appended to the rendered text after a " :: "
        // separator.
        var text = DiagnosticsImportLog.Render(template, args); if (error is not null) text += " :: " + error.Message;
        _messages.Add(new(severity, text));
    }
}
