/*
 * Describes a leased frame that could not be handled on the GPU, carrying its source id, frame
 * format and failure kind as properties so handlers can branch on values instead of parsing text.
 * The message is built from the same three values before the base constructor runs.
 */
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Compositor;

/// <summary>
/// Identifies an external frame operation that exceeds the frame source's
/// explicit GPU context capabilities.
/// </summary>
public sealed class FrameSourceGpuCapabilityException : InvalidOperationException
{
    /// <summary>
    /// Because this derives from InvalidOperationException, catch blocks for that type also catch
    /// it. The optional inner exception is passed straight to the base.
    /// </summary>
    public FrameSourceGpuCapabilityException(
        int sourceId,
        FrameFormat frameFormat,
        FrameSourceGpuCapabilityFailure failure,
        Exception? innerException = null)
        : base(CreateMessage(sourceId, frameFormat, failure), innerException)
    {
        SourceId = sourceId;
        FrameFormat = frameFormat;
        Failure = failure;
    }

    public int SourceId { get; }
    public FrameFormat FrameFormat { get; }
    public FrameSourceGpuCapabilityFailure Failure { get; }

    /// <summary>
    /// Each named failure kind gets its own sentence with the source id and format. Any other
    /// value, such as an undefined integer cast to the enum, falls to the generic text, which
    /// leaves out the format.
    /// </summary>
    private static string CreateMessage(
        int sourceId,
        FrameFormat frameFormat,
        FrameSourceGpuCapabilityFailure failure) => failure switch
    {
        FrameSourceGpuCapabilityFailure
            .DirectGpuContextRequired =>
                $"Leased frame source {sourceId} ({frameFormat}) requires " +
                "a direct GPU context; CPU fallback is disabled.",
        FrameSourceGpuCapabilityFailure
            .UnsupportedLeasedFrameFormat =>
                $"Leased frame source {sourceId} uses unsupported GPU " +
                $"upload format {frameFormat}.",
        FrameSourceGpuCapabilityFailure.InvalidFrameDescriptor =>
                $"Leased frame source {sourceId} published an invalid " +
                $"{frameFormat} frame descriptor.",
        FrameSourceGpuCapabilityFailure.TextureUploadFailed =>
                $"Leased frame source {sourceId} ({frameFormat}) failed " +
                "to create an owned GPU texture.",
        _ => $"Leased frame source {sourceId} failed GPU capability validation."
    };
}
