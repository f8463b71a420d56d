/*
 * Immutable record linking one node's named port to another node's named port.
 */
namespace CallaVia.Studio.Domain.Output;

public sealed record OutputEdge(
    int Id,
    OutputNodeId Source,
    string SourcePort,
    OutputNodeId Target,
    string TargetPort);
