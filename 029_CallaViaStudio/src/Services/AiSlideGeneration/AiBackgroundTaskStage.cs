namespace CallaVia.Studio.Services.AiSlideGeneration;

/// <summary>
/// Product stage shared by generation, provider adaptation, secure fetch, and validation.
/// </summary>
public enum AiBackgroundTaskStage
{
    /// <summary>
    /// Stage reported for the task; Export follows Generation.
    /// </summary>
    Generation,
    Export
}
