using System.Text.Json;
using CallaVia.Studio.Alice;
using CallaVia.Studio.Services.StreamDeck;
using Microsoft.Extensions.DependencyInjection;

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

    /// <summary>
    /// Runs a studio command through the same dispatcher the Stream Deck uses; a rejection keeps
    /// the dispatcher's message and code.
    /// </summary>
    protected async Task<AliceCommandResult> DispatchAsync(string actionId, string successMessage, CancellationToken cancellationToken)
    {
        var dispatcher = Services.GetRequiredService<IStudioCommandDispatcher>();
        var result = await dispatcher.ExecuteAsync(new StreamDeckKeyBinding { ActionId = actionId }, cancellationToken).ConfigureAwait(false);
        return result.Succeeded
            ? AliceCommandResult.Success(successMessage)
            : AliceCommandResult.Failure(result.Message ?? result.Code, result.Code.ToUpperInvariant().Replace('.', '_').Replace('-', '_'));
    }

    /// <summary>On/off verbs shared by the handlers; null for any other word.</summary>
    protected static bool? ParseSwitch(string action) => action switch
    {
        "on" or "enable" or "start" or "включи" or "включить" or "начни" or "начать" or "запусти" => true,
        "off" or "disable" or "stop" or "выключи" or "выключить" or "останови" or "остановить" or "закончи" => false,
        _ => null
    };
}
