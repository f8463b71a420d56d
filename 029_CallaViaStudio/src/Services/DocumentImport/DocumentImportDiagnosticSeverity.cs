namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>Non-fatal diagnostic; closed on serialized output.</summary>
public enum DocumentImportDiagnosticSeverity
{
    /// <summary>
    /// Warnings and errors alike are non-fatal to the import.
    /// </summary>
    Warning,
    Error
}
