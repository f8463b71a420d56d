/*
 * Two-step frame publication: try to stage a frame from a source, then either publish or discard
 * that staged frame.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

interface IPreviewFramePublicationBackend<in TSource, TFrame>
    where TFrame : class
{
    bool TryStageFrame(TSource source, out TFrame? frame);

    void PublishStagedFrame(TFrame frame);

    void DiscardStagedFrame(TFrame frame);
}
