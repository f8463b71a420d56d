/*
 * Immutable record carrying an organization id and a temporary storage key.
 */
#pragma warning disable CS8618
namespace CallaVia.Studio.Services.EditorApi.Contracts;

public sealed record ConfirmGenerationRequest(string OrganizationId, string TempStorageKey);
