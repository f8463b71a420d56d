namespace CallaVia.Studio.Domain.Slides.Validation;

/// <summary>One anti-slop finding: a stable rule code, a human-readable detail and the offending element.</summary>
public sealed record AntiSlopFinding(AntiSlopSeverity Severity, string Rule, string Detail, string? ElementId = null);
