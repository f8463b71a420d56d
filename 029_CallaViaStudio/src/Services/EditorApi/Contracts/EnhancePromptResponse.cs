/*
 * Single-field immutable record that returns the enhanced prompt text.
 */
#pragma warning disable CA1711
namespace CallaVia.Studio.Services.EditorApi.Contracts;

public sealed record EnhancePromptResponse(string EnhancedPrompt);
