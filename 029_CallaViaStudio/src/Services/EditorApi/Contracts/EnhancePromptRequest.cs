/*
 * Immutable record holding an original prompt; SlideContext defaults to null when omitted.
 */
namespace CallaVia.Studio.Services.EditorApi.Contracts;

public sealed record EnhancePromptRequest(string OrganizationId, string OriginalPrompt, string? SlideContext = null);
