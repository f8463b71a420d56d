namespace CallaVia.Studio.Ai.Generation;

/// <summary>
/// Stage a study-materials run is in: the one lesson analysis, then one call per material.
/// </summary>
public enum GenerationPhase
{
    AnalyzingLesson,
    GeneratingMaterials,
    Analysis = AnalyzingLesson,
}
