/*
 * Lists the possible outcomes of a text-improvement attempt, from success through response,
 * request, access, quota, provider and timeout failures.
 */
namespace CallaVia.Studio.Ai.Generation;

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
    EmptyText,
    Failed,

    // The names the service and the dialog use for the same outcomes.
    NoChanges = NothingToImprove,
    /// <summary>
    /// Each alias has the same underlying value as its target, so comparisons treat the two as
    /// equal, and a switch cannot list both names as separate cases.
    /// </summary>
    NoChange = NothingToImprove,
    SegmentMismatch = FormattingConflict,
    Formatting = FormattingConflict,
    Invalid = InvalidResponse,
    Empty = EmptyText,
    LlmUnavailable = ModelUnavailable,
    ValidationFailed = InvalidRequest,
    Unauthorized = AuthenticationRequired,
    Authentication = AuthenticationRequired,
    Forbidden = AccessDenied,
    LimitExceeded = QuotaExceeded,
    QuotaOrBilling = QuotaExceeded,
    Upstream = ProviderUnavailable,
    Timeout = TimedOut,
}
