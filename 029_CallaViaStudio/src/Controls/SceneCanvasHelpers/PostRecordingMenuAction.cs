namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// The AndRecord members combine a decision on the take with starting a new recording.
/// </summary>
enum PostRecordingMenuAction
{
    Preview,
    Accept,
    Reject,
    AcceptAndRecord,
    RejectAndRecord
}
