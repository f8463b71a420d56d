/*
 * Holds one parsed server-sent-event frame: its kind and its raw UTF-8 data bytes, fixed at
 * construction.
 */
namespace CallaVia.Studio.Services.EditorApi.Scenarios;

internal sealed record ScenarioSseFrame
{
    internal ScenarioSseFrame(ScenarioSseFrameKind kind, ReadOnlyMemory<byte> dataUtf8)
    {
        Kind = kind;
        DataUtf8 = dataUtf8;
    }

    internal ScenarioSseFrameKind Kind { get; }

    internal ReadOnlyMemory<byte> DataUtf8 { get; }
}
