using System.Collections.Generic;

namespace CallaVia.Studio.Domain.Output;

/// <summary>
/// Порт ноды выхода: имя, направление и признак того, принимает ли порт несколько рёбер.
/// </summary>
public sealed record OutputPort(string Name, OutputPortDirection Direction, bool AcceptsMultipleEdges);

/// <summary>
/// Единый каталог портов по видам нод выхода.
/// </summary>
internal static class OutputNodePorts
{
    /// <summary>Порты ноды вида <paramref name="kind"/>.</summary>
    public static IReadOnlyList<OutputPort> For(OutputNodeKind kind)
    {
        // A new array is built on every call, so a caller changing it cannot affect other callers.
        // Scene only emits, Output only takes input, and Encoder sits between them; every input
        // takes a single edge.
        return kind switch
        {
            OutputNodeKind.Scene => new OutputPort[]
            {
                new OutputPort("out", OutputPortDirection.Output, AcceptsMultipleEdges: true)
            },
            OutputNodeKind.Encoder => new OutputPort[]
            {
                new OutputPort("in", OutputPortDirection.Input, AcceptsMultipleEdges: false),
                new OutputPort("out", OutputPortDirection.Output, AcceptsMultipleEdges: true)
            },
            OutputNodeKind.Output => new OutputPort[]
            {
                new OutputPort("in", OutputPortDirection.Input, AcceptsMultipleEdges: false)
            },
            _ => throw new System.NotSupportedException(
                $"Неизвестный OutputNodeKind: {kind} (новый тип ноды требует обновления OutputNodePorts.For)")
        };
    }
}
