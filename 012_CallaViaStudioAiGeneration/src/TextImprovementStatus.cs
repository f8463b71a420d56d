namespace CallaVia.Studio.Ai.Generation;

/// <summary>
/// Only Improved carries changed text; each other member reports why the text came back unchanged
/// or the request failed.
/// </summary>
public enum TextImprovementStatus
{
    Improved,
    NothingToImprove,
    FormattingConflict,
    EmptyResponse,
    InvalidResponse,
    ModelUnavailable,
    InvalidRequest,
    AuthenticationRequired,
    AccessDenied,
    QuotaExceeded,
    ProviderUnavailable,
    TimedOut,
}
