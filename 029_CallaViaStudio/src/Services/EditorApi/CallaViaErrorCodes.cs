/*
 * Holds the editor API's error codes as string constants, so callers compare against one shared
 * value instead of repeating a literal. Each value is spelled exactly like its constant's name.
 */
namespace CallaVia.Studio.Services.EditorApi;

internal static class CallaViaErrorCodes
{
    public const string ValidationFailed = "ValidationFailed";
    public const string Unauthorized = "Unauthorized";
    public const string Forbidden = "Forbidden";
    public const string RequiredFieldMissing = "RequiredFieldMissing";
    public const string InvalidFormat = "InvalidFormat";
    public const string InvalidRange = "InvalidRange";
    public const string InvalidValue = "InvalidValue";
    /// <summary>
    /// The seven codes from here down carry the Ai prefix, which sets them apart from the
    /// validation and access codes above.
    /// </summary>
    public const string AiAccessDenied = "AiAccessDenied";
    public const string AiGenerationLimitExceeded = "AiGenerationLimitExceeded";
    public const string AiPremiumLimitExceeded = "AiPremiumLimitExceeded";
    public const string AiLlmUnavailable = "AiLlmUnavailable";
    public const string AiInvalidResponse = "AiInvalidResponse";
    public const string AiRequestInProgress = "AiRequestInProgress";
    public const string AiUsageFinalizing = "AiUsageFinalizing";
    public const string HiggsfieldSubmitOutcomeUnknown = "HiggsfieldSubmitOutcomeUnknown";
}
