namespace CallaVia.Studio.Domain.Slides.Validation;

/// <summary>
/// 劣质信号的两个严重度：P0 是结构问题，P1 是样式密度问题。
/// </summary>
public enum AntiSlopSeverity { P0, P1 }
