using System.Linq;

using CallaVia.Studio.Core.Settings;

namespace CallaVia.Studio.Mcp;

/// <summary>Optimistic editor submission for a settings field.</summary>
/// <param name="SectionId">Target section, including a repeating instance key.</param>
/// <param name="FieldId">Target field within the section.</param>
/// <param name="ValueJson">Semantic JSON value; explicit null clears optional values.</param>
/// <param name="ExpectedConfigurationToken">Configuration token observed before editing.</param>
/// <param name="IdempotencyKey">Non-empty client operation key for replay-safe transport.</param>
public sealed record McpStudioSettingsRequest(
    string SectionId,
    string FieldId,
    string ValueJson,
    string ExpectedConfigurationToken,
    string IdempotencyKey)
{
    /// <summary>Returns whether a client operation key matches the public MCP key grammar.</summary>
    /// <param name="key">Candidate client operation key.</param>
    /// <returns><see langword="true"/> for one to 128 ASCII letters, digits, hyphens, or underscores.</returns>
    public static bool IsValidOperationKey(string? key)
    {
        // The key must be non-null and 1 to 128 characters long, and every character must be an
        // ASCII letter, digit, hyphen or underscore. Null, empty and 129-character keys all return
        // false. Non-ASCII letters such as "é" fail because the letter check is ASCII-only. So
        // "op_42-a" is accepted, while "op 42" fails on the space and "op.42" fails on the dot.
        // The length pattern is checked before the character loop, so a null key never reaches the
        // All call. All stops at the first character that fails, so a long invalid key is rejected
        // as soon as a bad character is met. This grammar is narrower than the Non-empty rule
        // stated for IdempotencyKey on the record, so callers should validate with this method
        // rather than only checking for an empty string.
        return key is { Length: >= 1 and <= 128 } && key.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
    }
}

/// <summary>Terminal public error returned without exposing native validation details.</summary>
/// <param name="Code">Stable public code such as <c>STALE_CONFIGURATION</c>, <c>INVALID_VALUE</c>, or <c>CLEAR_NOT_ALLOWED</c>.</param>
/// <param name="Retryable"><see langword="true"/> when retrying the same unchanged token may succeed after environmental repair.</param>
/// <param name="RepairHint">Safe repair direction; must not contain a native exception message, stack, activation source, or absolute host path.</param>
public sealed record McpStudioSettingsError(
    string Code,
    bool Retryable,
    string RepairHint);

/// <summary>Canonical public settings operation result.</summary>
/// <typeparam name="TState">Public settings snapshot type.</typeparam>
/// <param name="IdempotencyKey">Stable key identifying the runtime mutation operation.</param>
/// <param name="FieldId">Field whose change was requested or restored.</param>
/// <param name="Outcome">Stable <c>applied</c>, <c>changed</c>, <c>no_op</c>, or <c>rejected</c> outcome for public MCP fields.</param>
/// <param name="Applied">Whether the committed configuration changed; <see langword="null"/> for unknown or rejected outcomes.</param>
/// <param name="Changed">Whether successful persistence changed the in-memory value; <see langword="null"/> for unknown or rejected outcomes.</param>
/// <param name="Replayed">Whether this result was returned for duplicate completed work.</param>
/// <param name="PersistenceState">Stable <c>persisted</c>, <c>durability-unknown</c>, <c>readonly-unavailable</c>, <c>rejected</c>, <c>restore_failed_read_only</c>, or <c>restore_failed</c> state for public MCP fields.</param>
/// <param name="UiObserversNotified">Whether the root useful GUI begins refresh after a newly accepted value. Always <see langword="false"/> in the console-hosted MCP server.</param>
/// <param name="State">Committed, canonical state; never a caller draft. Includes the committed read-only latch.</param>
/// <param name="Error">Terminal error when no client value was accepted.</param>
/// <param name="NativeDiagnosticCode">Host-internal CallaVia.Studio.Core diagnostic code such as <c>SETTINGS_PERSISTENCE_FAILED</c> or <c>SETTINGS_PERSISTENCE_CONFLICT</c>, when one provides stronger evidence; serialize it only after redacting process response call sites to this public MCP error object, and never use it as a remote client field or diagnostic.</param>
/// <param name="NativeFailure">Host-internal native durability failure, retained as nullable data that adapters must not serialize to public MCP JSON unless separately redacted and promoted to a documented field-specific schema.</param>
public sealed record McpStudioSettingsOperation<TState>(
    string IdempotencyKey,
    string FieldId,
    string Outcome,
    bool? Applied,
    bool? Changed,
    bool Replayed,
    string PersistenceState,
    bool UiObserversNotified,
    TState State,
    McpStudioSettingsError? Error,
    string? NativeDiagnosticCode = null,
    SettingsPersistenceFailure? NativeFailure = null)
    where TState : class, IStudioSettingsSnapshot;
