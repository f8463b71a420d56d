/*
 * Holds one validated calculation for an answer object. The constructor checks the LaTeX and
 * value, normalizes the fingerprint, and evaluates the expression, together with the equation's
 * LaTeX when a dependency is given. It rejects any value that differs from the evaluated result,
 * so every constructed instance carries a value its expression reproduces.
 */
namespace CallaVia.Studio.Domain.MathInk;

/// <summary>The exact deterministic calculation attached to one answer object.</summary>
public sealed record MathInkAnswerMetadata
{
    public const int MaximumValueLength = 64;
    public const int FingerprintLength = 64;

    public MathInkAnswerMetadata(string latex, string value, string fingerprint,
        MathInkEquationDependency? equation = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(latex);
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        if (value.Length > MaximumValueLength)
            throw new ArgumentException($"Math answer exceeds {MaximumValueLength} characters.", nameof(value));
        string normalizedFingerprint = NormalizeFingerprint(fingerprint);
        // With an equation present, the expression must be a variable query, because evaluation
        // then solves for that variable.
        if (equation is not null && !MathCalculation.TryGetVariableQuery(latex, out _))
            throw new ArgumentException("Math answer with an equation must request its variable.", nameof(latex));
        MathCalculationResult result = equation is null
            ? MathCalculation.Evaluate(latex)
            : MathCalculation.EvaluateWithEquation(latex, equation.Latex);
        if (result.Status != MathCalculationStatus.Success)
            throw new ArgumentException("Math answer expression is not calculable: " + result.Diagnostic, nameof(latex));
        // The comparison is ordinal, so a value that differs from the result only in formatting is
        // still rejected.
        if (!string.Equals(value, result.Value, StringComparison.Ordinal))
            throw new ArgumentException("Math answer value does not match its expression.", nameof(value));
        Latex = latex;
        Value = value;
        Fingerprint = normalizedFingerprint;
        Equation = equation;
    }

    public string Latex { get; }
    public string Value { get; }
    public string Fingerprint { get; }
    public MathInkEquationDependency? Equation { get; }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case and returns them lowercased; the equation
    /// dependency reuses this.
    /// </summary>
    internal static string NormalizeFingerprint(string fingerprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        if (fingerprint.Length != FingerprintLength || fingerprint.Any(character => !char.IsAsciiHexDigit(character)))
            throw new ArgumentException("Math ink fingerprint must contain 64 hexadecimal SHA-256 digits.", nameof(fingerprint));
        return fingerprint.ToLowerInvariant();
    }
}
