/*
 * Enums for a camera GPU read's completion state and its rejection reasons.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

internal enum CameraGpuReadCompletion
{
    Pending,
    Complete
}

internal enum CameraGpuReadRejection
{
    None,
    Closed,
    QueryCapacity,
    TokenExhausted,
    SourceRetention,
    OperationFailure
}
