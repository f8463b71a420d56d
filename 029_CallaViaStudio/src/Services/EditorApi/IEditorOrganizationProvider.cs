namespace CallaVia.Studio.Services.EditorApi;

/// <summary>
/// Single source of truth for the current organization id: sceneimage/sceneai
/// generation, the organization onboarding guard and the ai/images generation surface all key
/// off this value.
/// <para>
/// Resolution order: the user/organization API bootstrap (the login JWT organization claim) is
/// released and then authoritative, sign-out clears it, and the runtime configuration fallback
/// only serves an account/bootstrap failure.
/// If neither yields a value, callers get null/false — a generic failed state — and must never
/// invent a hardcoded default.
/// </para>
/// </summary>
public interface IEditorOrganizationProvider
{
    /// <summary>
    /// Null when no organization can be resolved; callers must not substitute a hardcoded default.
    /// </summary>
    Task<string?> GetOrganizationIdAsync(CancellationToken ct);
}
