/*
 * Carries a studio command's outcome: success with code "ok", or rejection with a caller-supplied
 * code and message.
 */
namespace CallaVia.Studio.Services.StreamDeck;

public sealed record StudioCommandResult(bool Succeeded, string Code, string? Message = null)
{
	public static StudioCommandResult Success() => new(true, "ok");

	public static StudioCommandResult Rejected(string code, string message) => new(false, code, message);
}
