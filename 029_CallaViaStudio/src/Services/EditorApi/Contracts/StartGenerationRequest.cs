namespace CallaVia.Studio.Services.EditorApi.Contracts;

/// <summary>
/// Request to start a direct generation.
/// </summary>
public sealed record StartGenerationRequest(DirectGenerationRequest DirectGeneration);
