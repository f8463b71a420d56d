/*
 * Checks scenario editor API payloads against contract version "1.0", both requests before they
 * are sent and responses and error bodies after they arrive. Each public method throws for a null
 * payload or a bad caller-supplied expectation. It returns an UnsupportedContractVersion failure
 * when the version differs and a ProtocolError failure for any other violation. Otherwise it
 * returns Ok wrapping the same object. The version is tested first, so a payload with a wrong
 * version reports that even if other fields are also bad. Text limits are measured in Unicode
 * scalar values, not UTF-16 units.
 */
namespace CallaVia.Studio.Services.EditorApi.Scenarios;

using System.Text.Json;
using CallaVia.Studio.Services.EditorApi.Scenarios.Contracts;

internal static class ScenarioContractValidator
{
    /// <summary>
    /// A null attachments list fails while an empty one passes, and an idea count of zero or below
    /// fails.
    /// </summary>
    internal static EditorApiResult<GenerateScenarioIdeasBody> ValidateIdeasRequest(GenerateScenarioIdeasBody value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (!HasSupportedVersion(value.ContractVersion))
        {
            return UnsupportedVersion<GenerateScenarioIdeasBody>();
        }

        if (value.RequestId == Guid.Empty ||
            value.OrganizationId == Guid.Empty ||
            IsEmpty(value.Topic) ||
            IsEmpty(value.Language) ||
            value.IdeaCount <= 0 ||
            !AreAttachmentsValid(value.Attachments))
        {
            return ProtocolFailure<GenerateScenarioIdeasBody>();
        }

        return EditorApiResult<GenerateScenarioIdeasBody>.Ok(value);
    }

    /// <summary>
    /// Bad expectations throw instead of failing, since they come from the caller rather than the
    /// server. The response must echo the request id and hold exactly the requested number of
    /// ideas, each with a non-empty title and summary. For example, three ideas when five were
    /// asked for fail even if each one is well formed.
    /// </summary>
    internal static EditorApiResult<GenerateScenarioIdeasResponse> ValidateIdeasResponse(
        GenerateScenarioIdeasResponse value,
        Guid expectedRequestId,
        int expectedIdeaCount)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (expectedRequestId == Guid.Empty)
        {
            throw new ArgumentException(
                "Expected request identifier must not be empty.",
                nameof(expectedRequestId));
        }

        if (expectedIdeaCount <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(expectedIdeaCount),
                expectedIdeaCount,
                "Expected idea count must be positive.");
        }

        if (!HasSupportedVersion(value.ContractVersion))
        {
            return UnsupportedVersion<GenerateScenarioIdeasResponse>();
        }

        if (value.RequestId == Guid.Empty ||
            value.RequestId != expectedRequestId ||
            value.Ideas is null ||
            value.Ideas.Count != expectedIdeaCount)
        {
            return ProtocolFailure<GenerateScenarioIdeasResponse>();
        }

        foreach (var idea in value.Ideas)
        {
            if (idea is null ||
                IsEmpty(idea.Title) ||
                IsEmpty(idea.Summary))
            {
                return ProtocolFailure<GenerateScenarioIdeasResponse>();
            }
        }

        return EditorApiResult<GenerateScenarioIdeasResponse>.Ok(value);
    }

    /// <summary>
    /// The scenario title and text may be empty but not null, because the mode rules below depend
    /// on the length of the text.
    /// </summary>
    internal static EditorApiResult<GenerateScenarioBody> ValidateGenerateRequest(GenerateScenarioBody value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (!HasSupportedVersion(value.ContractVersion))
        {
            return UnsupportedVersion<GenerateScenarioBody>();
        }

        if (value.RequestId == Guid.Empty ||
            value.OrganizationId == Guid.Empty ||
            !Enum.IsDefined(value.Mode) ||
            IsEmpty(value.Message) ||
            IsEmpty(value.Language) ||
            value.Scenario is null ||
            value.Scenario.Title is null ||
            value.Scenario.Text is null ||
            !IsGenerateModeShapeValid(value) ||
            !IsHistoryValid(value.History) ||
            !AreAttachmentsValid(value.Attachments))
        {
            return ProtocolFailure<GenerateScenarioBody>();
        }

        return EditorApiResult<GenerateScenarioBody>.Ok(value);
    }

    /// <summary>
    /// The result must echo the mode that was requested and carry a non-blank assistant message of
    /// at most 8000 scalar values. The remaining fields are then checked per mode.
    /// </summary>
    internal static EditorApiResult<ScenarioGenerationResult> ValidateGenerationResult(
        ScenarioGenerationResult value,
        ScenarioGenerationMode expectedMode)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (!Enum.IsDefined(expectedMode))
        {
            throw new ArgumentOutOfRangeException(
                nameof(expectedMode),
                expectedMode,
                "Expected mode is undefined.");
        }

        if (!Enum.IsDefined(value.Mode) ||
            value.Mode != expectedMode ||
            IsBlank(value.AssistantMessage) ||
            ScalarCount(value.AssistantMessage) > 8000 ||
            !IsGenerationResultShapeValid(value))
        {
            return ProtocolFailure<ScenarioGenerationResult>();
        }

        return EditorApiResult<ScenarioGenerationResult>.Ok(value);
    }

    internal static EditorApiResult<ScenarioError> ValidateError(ScenarioError value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // InternalError must be non-retryable and carry no retry delay. Every other code must be
        // retryable, and its delay may be absent or between 1 and 86400 seconds. A null delay
        // matches neither relational pattern, so it passes.
        if (!Enum.IsDefined(value.Code) ||
            IsBlank(value.Message) ||
            ScalarCount(value.Message) > 1000 ||
            (value.Code == ScenarioErrorCode.InternalError
                ? value.Retryable || value.RetryAfterSeconds is not null
                : !value.Retryable || value.RetryAfterSeconds is < 1 or > 86400))
        {
            return ProtocolFailure<ScenarioError>();
        }

        return EditorApiResult<ScenarioError>.Ok(value);
    }

    /// <summary>
    /// An empty list is valid. Entries must be non-decreasing under CompareValidationErrors; equal
    /// neighbours pass, because only a positive comparison fails.
    /// </summary>
    internal static EditorApiResult<IReadOnlyList<ScenarioValidationError>> ValidateValidationErrors(
        IReadOnlyList<ScenarioValidationError> value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ScenarioValidationError? previous = null;
        foreach (var error in value)
        {
            if (error is null ||
                !IsJsonPointer(error.Field) ||
                !Enum.IsDefined(error.Code) ||
                IsBlank(error.Message) ||
                ScalarCount(error.Message) > 1000 ||
                previous is not null && CompareValidationErrors(previous, error) > 0)
            {
                return ProtocolFailure<IReadOnlyList<ScenarioValidationError>>();
            }

            previous = error;
        }

        return EditorApiResult<IReadOnlyList<ScenarioValidationError>>.Ok(value);
    }

    private static bool HasSupportedVersion(string value)
    {
        // The comparison is exact and ordinal, so "1.0 " or "1.00" is unsupported.
        return string.Equals(value, "1.0", StringComparison.Ordinal);
    }

    /// <summary>
    /// An attachment's text may be empty but not null, and its digest must be 64 lowercase hex
    /// characters.
    /// </summary>
    private static bool AreAttachmentsValid(
        IReadOnlyList<ScenarioAttachmentBody> attachments)
    {
        if (attachments is null)
        {
            return false;
        }

        foreach (var attachment in attachments)
        {
            if (attachment is null ||
                !IsBasename(attachment.Name) ||
                IsEmpty(attachment.MediaType) ||
                attachment.SizeBytes <= 0 ||
                !IsLowerHexSha256(attachment.Sha256) ||
                attachment.Text is null)
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsBasename(string value)
    {
        // "a.txt" passes, while "docs/a.txt", "..\\a.txt", "." and ".." fail.
        return value is not null &&
               value.Length > 0 &&
               value is not "." and not ".." &&
               value.IndexOfAny(['/', '\\']) < 0;
    }

    private static bool IsLowerHexSha256(string value)
    {
        if (value is null || value.Length != 64)
        {
            return false;
        }

        foreach (var character in value)
        {
            var lowerHexadecimalDigit =
                character is >= '0' and <= '9' or
                >= 'a' and <= 'f';
            if (!lowerHexadecimalDigit)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Chat and both full modes forbid a selection. GenerateFull needs empty scenario text,
    /// RewriteFull needs non-empty text, and RewriteSelection needs non-empty text plus a selection
    /// that matches it. An undefined mode fails.
    /// </summary>
    private static bool IsGenerateModeShapeValid(GenerateScenarioBody value)
    {
        var scenarioText = value.Scenario.Text;
        return value.Mode switch
        {
            ScenarioGenerationMode.Chat => value.Selection is null,
            ScenarioGenerationMode.GenerateFull =>
                scenarioText.Length == 0 && value.Selection is null,
            ScenarioGenerationMode.RewriteFull =>
                scenarioText.Length > 0 && value.Selection is null,
            ScenarioGenerationMode.RewriteSelection =>
                scenarioText.Length > 0 &&
                value.Selection is not null &&
                IsSelectionValid(value.Selection, scenarioText),
            _ => false
        };
    }

    /// <summary>
    /// Suppose the text is "Hello world" with Start 6 and Length 5. Then end is 11, which is within
    /// the length of 11, and Text must be exactly "world".
    /// </summary>
    private static bool IsSelectionValid(
        ScenarioSelectionBody selection,
        string scenarioText)
    {
        if (selection.Start < 0 ||
            selection.Length <= 0 ||
            IsEmpty(selection.Text))
        {
            return false;
        }

        int end;
        try
        {
            // Without checked, Start int.MaxValue plus Length 1 would wrap to a negative end, pass
            // the bound test, and make Substring throw.
            end = checked(selection.Start + selection.Length);
        }
        catch (OverflowException)
        {
            return false;
        }

        return end <= scenarioText.Length &&
               string.Equals(
                   selection.Text,
                   scenarioText.Substring(selection.Start, selection.Length),
                   StringComparison.Ordinal);
    }

    private static bool IsHistoryValid(
        IReadOnlyList<ScenarioHistoryMessageBody> history)
    {
        if (history is null)
        {
            return false;
        }

        foreach (var message in history)
        {
            if (message is null ||
                !Enum.IsDefined(message.Role) ||
                IsEmpty(message.Content))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsGenerationResultShapeValid(ScenarioGenerationResult value)
    {
        // A null title is allowed in the full modes. A present title must not be blank and must
        // hold at most 500 scalar values.
        var titleValid = value.ScenarioTitle is null ||
                         !IsBlank(value.ScenarioTitle) &&
                         ScalarCount(value.ScenarioTitle) <= 500;
        // Each mode allows only its own output fields. Chat returns no scenario content, the full
        // modes return whole text of up to 60000 scalars, and RewriteSelection returns only
        // replacement text of up to 20000 scalars.
        return value.Mode switch
        {
            ScenarioGenerationMode.Chat =>
                value.ScenarioTitle is null &&
                value.ScenarioText is null &&
                value.ReplacementText is null,
            ScenarioGenerationMode.GenerateFull or
            ScenarioGenerationMode.RewriteFull =>
                titleValid &&
                !IsBlank(value.ScenarioText) &&
                ScalarCount(value.ScenarioText) <= 60000 &&
                value.ReplacementText is null,
            ScenarioGenerationMode.RewriteSelection =>
                value.ScenarioTitle is null &&
                value.ScenarioText is null &&
                !IsBlank(value.ReplacementText) &&
                ScalarCount(value.ReplacementText) <= 20000,
            _ => false
        };
    }

    /// <summary>
    /// Follows JSON Pointer syntax. The empty string points at the whole document, anything else
    /// must start with '/', and each '~' must be followed by '0' or '1'. For example, "/a~1b"
    /// passes while "/a~2" and "/a~" fail.
    /// </summary>
    private static bool IsJsonPointer(string value)
    {
        if (value is null)
        {
            return false;
        }

        if (value.Length == 0)
        {
            return true;
        }

        if (value[0] != '/')
        {
            return false;
        }

        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] != '~')
            {
                continue;
            }

            // The pre-increment moves onto the escape digit, so the loop continues past it.
            if (++index >= value.Length || value[index] is not ('0' or '1'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Sorts by field, then by the camel-cased code name, then by message, all compared ordinally.
    /// The code uses the same naming that ConvertValidationErrors in the problem details parser
    /// emits, so the order matches the wire form rather than the enum values.
    /// </summary>
    private static int CompareValidationErrors(
        ScenarioValidationError left,
        ScenarioValidationError right)
    {
        var comparison = StringComparer.Ordinal.Compare(left.Field, right.Field);
        if (comparison != 0)
        {
            return comparison;
        }

        var policy = JsonNamingPolicy.CamelCase;
        var leftCode = policy.ConvertName(left.Code.ToString());
        var rightCode = policy.ConvertName(right.Code.ToString());
        comparison = StringComparer.Ordinal.Compare(leftCode, rightCode);
        return comparison != 0
            ? comparison
            : StringComparer.Ordinal.Compare(left.Message, right.Message);
    }

    private static bool IsEmpty(string value)
    {
        return string.IsNullOrEmpty(value);
    }

    private static bool IsBlank(string value)
    {
        return string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Counting runes makes a character outside the Basic Multilingual Plane, which is two UTF-16
    /// units, count as one toward the limits.
    /// </summary>
    private static int ScalarCount(string? value)
    {
        return string.IsNullOrEmpty(value)
            ? 0
            : value.EnumerateRunes().Count();
    }

    private static EditorApiResult<T> UnsupportedVersion<T>()
    {
        return EditorApiResult<T>.FailWithMetadata(
            "Unsupported scenario contract version.",
            errorCode: "UnsupportedContractVersion",
            retryable: false);
    }

    /// <summary>
    /// Every field-level violation maps to this single non-retryable failure, so the specific
    /// broken rule is not reported.
    /// </summary>
    private static EditorApiResult<T> ProtocolFailure<T>()
    {
        return EditorApiResult<T>.FailWithMetadata(
            "The scenario API payload violates the protocol.",
            errorCode: "ProtocolError",
            retryable: false);
    }
}
