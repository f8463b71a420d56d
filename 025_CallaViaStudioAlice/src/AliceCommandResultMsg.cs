/*
 * Wire message reporting a command's result for a request id, always serialized with type
 * commandResult.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Alice;

/// <summary>命令结果消息（type 固定为 commandResult）。</summary>
public sealed record AliceCommandResultMsg(
    string ReqId,
    bool Ok,
    string? Message,
    string? ErrorCode,
    bool SoundOnly)
{
    [JsonPropertyName("type")]
    public string Type => "commandResult";
}
