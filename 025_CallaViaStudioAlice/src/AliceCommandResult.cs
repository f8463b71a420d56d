/*
 * Carries a voice command's outcome and runs an optional follow-up only after a successful
 * result's response is confirmed delivered to the bridge.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Alice;

/// <summary>语音命令执行结果。</summary>
public sealed record AliceCommandResult(bool Ok, string Message, string? ErrorCode = null)
{
    /// <summary>命令响应已经确认送达桥接层后执行。</summary>
    [JsonIgnore]
    public Func<CancellationToken, Task>? AfterResponseSent { get; init; }

    /// <summary>构建成功结果。</summary>
    public static AliceCommandResult Success(string message) => new(true, message);

    /// <summary>构建失败结果。</summary>
    public static AliceCommandResult Failure(string message, string errorCode) => new(false, message, errorCode);

    internal async Task SendResponseAsync(
        Func<Task<bool>> send,
        CancellationToken cancellationToken = default)
    {
        var delivered = await send().ConfigureAwait(false);
        // Skips the follow-up when send reports false, when the result is a failure, or when no
        // follow-up is set.
        if (!delivered || !Ok || AfterResponseSent is null)
        {
            return;
        }

        // Checked only after delivery, so a cancelled token still lets the response go out but
        // stops the follow-up.
        cancellationToken.ThrowIfCancellationRequested();
        await AfterResponseSent(cancellationToken).ConfigureAwait(false);
    }
}
