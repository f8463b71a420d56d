/*
 * Signals a failed crash sentinel step, keeping the operation, diagnostic code and marker path as
 * typed properties.
 */
using System;

namespace CallaVia.Studio.Engine.Diagnostics;

internal sealed class CrashSentinelException : Exception
{
    /// <summary>
    /// The message embeds all three values, and the optional inner exception keeps the original
    /// failure.
    /// </summary>
    public CrashSentinelException(
        CrashSentinelOperation operation,
        string diagnosticCode,
        string markerPath,
        Exception? innerException = null)
        : base(
            $"Crash sentinel operation '{operation}' failed with diagnostic " +
            $"'{diagnosticCode}' for '{markerPath}'.",
            innerException)
    {
        Operation = operation;
        DiagnosticCode = diagnosticCode;
        MarkerPath = markerPath;
    }

    public CrashSentinelOperation Operation { get; }
    public string DiagnosticCode { get; }
    public string MarkerPath { get; }
}
