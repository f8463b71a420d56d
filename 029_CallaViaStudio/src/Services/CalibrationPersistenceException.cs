using System.IO;

namespace CallaVia.Studio.Services;

/// <summary>
/// Typed fail-closed save failure. <see cref="DiagnosticCode"/> is intentionally
/// operation-specific and path-free; the message is safe for UI status and wizard
/// failure logs.
/// </summary>
internal sealed class CalibrationPersistenceException : IOException
{
    public string DiagnosticCode { get; }

    /// <summary>
    /// The diagnostic code is appended to the message as given.
    /// </summary>
    public CalibrationPersistenceException(string diagnosticCode, Exception failure)
        : base("Calibration settings were not durably persisted: " + diagnosticCode,
            failure)
    {
        DiagnosticCode = diagnosticCode;
    }
}
