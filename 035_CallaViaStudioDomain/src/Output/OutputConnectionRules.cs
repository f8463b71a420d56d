/*
 * Decides which output-graph node kinds may be wired together: a scene feeds an encoder or a
 * readback sink, and an encoder feeds only an encoded sink.
 */
namespace CallaVia.Studio.Domain.Output;

/// <summary>Validates node connections.</summary>
public static class OutputConnectionRules
{
    /// <summary>
    /// Any other source kind, or a target whose sink kind is null, yields false.
    /// </summary>
    public static bool KindCompatible(OutputNode source, OutputNode target) => source.Kind switch
    {
        OutputNodeKind.Scene => target.Kind switch
        {
            OutputNodeKind.Encoder => true,
            OutputNodeKind.Output => IsReadbackSink(target.SinkKind),
            _ => false,
        },
        OutputNodeKind.Encoder => target.Kind == OutputNodeKind.Output && IsEncodedSink(target.SinkKind),
        _ => false,
    };

    public static bool IsReadbackSink(OutputKind? kind) =>
        kind is OutputKind.Preview or OutputKind.Virtual or OutputKind.Sdl or OutputKind.Ndi;

    public static bool IsEncodedSink(OutputKind? kind) =>
        kind is OutputKind.Raw or OutputKind.Transport;
}
