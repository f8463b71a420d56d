namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Host-agnostic diagnostics sink — implemented by files/presentation/journal and
/// by OfficeIRCore Desktop. Forwards to the engine logger.
/// </summary>
public interface IImportDiagnostics
{
    /// <summary>
    /// Every overload takes a message template followed by its args.
    /// </summary>
    void LogDebug(string messageTemplate, params object[] args);

    void LogInformation(string messageTemplate, params object[] args);

    void LogWarning(string messageTemplate, params object[] args);

    /// <summary>
    /// The exception comes first, ahead of the template.
    /// </summary>
    void LogWarning(
        Exception exception,
        string messageTemplate,
        params object[] args);

    void LogError(
        Exception exception,
        string messageTemplate,
        params object[] args);
}
