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
    RejectAndRecord,
    /// <summary>Keep the take and open it for viewing: the name the main window reads for Preview.</summary>
    KeepAndSee = Preview,
    /// <summary>The name the main window reads for AcceptAndRecord.</summary>
    KeepAndRecord = AcceptAndRecord
}
