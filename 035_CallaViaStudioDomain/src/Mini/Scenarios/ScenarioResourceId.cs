/*
 * Wraps a resource identifier that must be exactly 64 lower-case hexadecimal characters, checked
 * once in the constructor.
 */
namespace CallaVia.Studio.Domain.Mini.Scenarios;

public sealed record ScenarioResourceId
{
    public ScenarioResourceId(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Length != 64)
        {
            throw new ArgumentException(
                "Resource ID must contain exactly 64 characters.",
                nameof(value));
        }

        // Upper-case A to F is rejected, so two IDs that differ only in case can never both exist.
        foreach (var character in value)
        {
            var isDigit = character is >= '0' and <= '9';
            var isLowerHex = character is >= 'a' and <= 'f';
            if (!isDigit && !isLowerHex)
            {
                throw new ArgumentException(
                    "Resource ID must use lower-case hexadecimal characters.",
                    nameof(value));
            }
        }

        Value = value;
    }

    public string Value { get; }
}
