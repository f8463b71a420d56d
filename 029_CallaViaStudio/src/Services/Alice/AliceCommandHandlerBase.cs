using System.Text.Json;
using CallaVia.Studio.Alice;

namespace CallaVia.Studio.Services.Alice;

/// <summary>
/// Shared plumbing of the studio's voice-command handlers: the app's services and the "action" slot.
/// </summary>
public abstract class AliceCommandHandlerBase(IServiceProvider services) : IAliceCommandHandler
{
    protected IServiceProvider Services { get; } = services ?? throw new ArgumentNullException(nameof(services));

    public abstract string Intent { get; }

    public abstract Task<AliceCommandResult> ExecuteAsync(JsonElement slots, CancellationToken cancellationToken);

    /// <summary>
    /// The "action" slot as trimmed lower-case text; false when it is missing, not a string or blank.
    /// </summary>
    protected static bool TryAction(JsonElement slots, out string action)
    {
        action = string.Empty;
        if (slots.ValueKind != JsonValueKind.Object || !slots.TryGetProperty("action", out var value) || value.ValueKind != JsonValueKind.String)
            return false;
        action = value.GetString()?.Trim().ToLowerInvariant() ?? string.Empty;
        return action.Length > 0;
    }
}
