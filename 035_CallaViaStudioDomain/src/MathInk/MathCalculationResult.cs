/*
 * Holds the outcome of evaluating an expression: a status, the expression text, an optional value
 * and an optional diagnostic that defaults to null.
 */
namespace CallaVia.Studio.Domain.MathInk;

public sealed record MathCalculationResult(
    MathCalculationStatus Status,
    string Expression,
    string? Value,
    string? Diagnostic = null)
{
    public MathCalculationStatus Status { get; init; } = Status;

    public string Expression { get; init; } = Expression;

    public string? Value { get; init; } = Value;

    public string? Diagnostic { get; init; } = Diagnostic;
}
