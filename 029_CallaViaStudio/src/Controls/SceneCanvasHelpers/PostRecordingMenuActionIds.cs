/*
 * Maps the string ids of the post-recording menu items to PostRecordingMenuAction values; the same
 * constants serve as the case labels in TryParse, so each id and its parse entry are defined once.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal static class PostRecordingMenuActionIds
{
    internal const string Preview = "post-recording-preview";
    internal const string Accept = "post-recording-accept";
    internal const string Reject = "post-recording-reject";
    internal const string AcceptAndRecord = "post-recording-accept-and-record";
    internal const string RejectAndRecord = "post-recording-reject-and-record";

    internal static bool TryParse(
        string actionId,
        out PostRecordingMenuAction action)
    {
        switch (actionId)
        {
            case Preview:
                action = PostRecordingMenuAction.Preview;
                return true;

            case Accept:
                action = PostRecordingMenuAction.Accept;
                return true;

            case Reject:
                action = PostRecordingMenuAction.Reject;
                return true;

            case AcceptAndRecord:
                action = PostRecordingMenuAction.AcceptAndRecord;
                return true;

            case RejectAndRecord:
                action = PostRecordingMenuAction.RejectAndRecord;
                return true;

            // An unknown or null id returns false with the action set to Preview, so callers must
            // check the result rather than use the out value.
            default:
                action = PostRecordingMenuAction.Preview;
                return false;
        }
    }
}
