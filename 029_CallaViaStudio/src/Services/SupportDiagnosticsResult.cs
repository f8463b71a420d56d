/*
 * Holds three counts of logs from support diagnostics: included, skipped and truncated.
 */
namespace CallaVia.Studio.Services;

internal readonly record struct SupportDiagnosticsResult(
    int IncludedLogs,
    int SkippedLogs,
    int TruncatedLogs);
