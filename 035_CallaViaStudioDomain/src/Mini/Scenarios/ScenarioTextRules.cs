/*
 * Checks that a display string is 1 to 255 Unicode scalar values long, has well-formed surrogate
 * pairs and contains no control characters. A surrogate pair counts as one character, so the limit
 * applies to scalar values rather than UTF-16 code units. A null value throws an
 * ArgumentNullException. Any other failure throws an ArgumentException that carries the caller's
 * parameter name.
 */
namespace CallaVia.Studio.Domain.Mini.Scenarios;

internal static class ScenarioTextRules
{
    internal static void ValidateDisplayName(string value, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(value, parameterName);

        var characterCount = 0;
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (char.IsHighSurrogate(character))
            {
                // A high surrogate must be followed by a low one, so one at the end of the string
                // is rejected.
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
                {
                    throw new ArgumentException(
                        "Value must contain valid Unicode scalar values.",
                        parameterName);
                }

                // This skips the low surrogate, so the pair is counted once. For example, "a"
                // followed by one emoji is three code units but counts as two.
                index++;
            }
            else if (char.IsLowSurrogate(character) || char.IsControl(character))
            {
                throw new ArgumentException(
                    "Value must not contain invalid Unicode or control characters.",
                    parameterName);
            }

            characterCount++;
            // The check runs inside the loop, so an oversized string fails at its 256th scalar
            // value without the rest being scanned.
            if (characterCount > 255)
            {
                throw new ArgumentException(
                    "Value must contain no more than 255 Unicode scalar values.",
                    parameterName);
            }
        }

        // Only the empty string reaches this with zero, because any other input either counts at
        // least one value or has already thrown.
        if (characterCount == 0)
        {
            throw new ArgumentException(
                "Value must contain at least one Unicode scalar value.",
                parameterName);
        }
    }
}
