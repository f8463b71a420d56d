namespace CallaVia.Studio.Domain.MathInk;

/// <summary>Outcome of evaluating a recognized equation.</summary>
public enum MathCalculationStatus
{
    Success,
    /// <summary>
    /// Incomplete means the equation cannot yet be evaluated, unlike Invalid.
    /// </summary>
    Incomplete,
    Unsupported,
    Invalid,
}
