/*
 * Runs the open-from-cloud flow one call at a time. After the user picks a cloud project, a local
 * file already linked to the same actor and project is opened directly. Otherwise a save dialog
 * picks a new target file, the controller downloads the head revision into it, the workspace opens
 * it, and the controller links the opened document to the cloud project. The _running flag is
 * claimed by an atomic exchange and cleared in finally, so a second call cannot start while one is
 * in progress. Cancellation ends the flow silently; any other exception is logged by type name and
 * shown as an error notification.
 */
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Services.ProjectSync;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Runtime;

namespace CallaVia.Studio.ViewModels.ProjectSync;

/// <summary>
/// "Open from cloud": the user picks an existing cloud presentation and a local file name; the
/// head revision is downloaded to that new file, opened, and linked as a replica. A project this
/// account already keeps in a linked local file opens that file instead of downloading again.
/// </summary>
internal sealed class ProjectSyncCloudOpenInteraction
{
    private readonly ProjectSyncLinkInteraction _link;
    private readonly IFileDialogService _files;
    private readonly IProjectSyncActorIdentityProvider _actors;
    private readonly ProjectSyncCloudLinkStore _links;
    private readonly PresentationWorkspace _workspace;
    private readonly ProjectSyncWorkspaceController _controller;
    private readonly INotificationService _notifications;
    private readonly IProjectSyncOpenProgressPresenter _progress;
    /// <summary>
    /// 0 when idle and 1 while OpenAsync runs. It is read through Volatile and set through
    /// Interlocked, so CanOpen and a concurrent call both see the current value.
    /// </summary>
    private int _running;

    internal ProjectSyncCloudOpenInteraction(ProjectSyncLinkInteraction link, IFileDialogService files, IProjectSyncActorIdentityProvider actors,
                                             ProjectSyncCloudLinkStore links, PresentationWorkspace workspace, ProjectSyncWorkspaceController controller,
                                             INotificationService notifications, IProjectSyncOpenProgressPresenter progress)
    {
        _link = link ?? throw new ArgumentNullException(nameof(link));
        _files = files ?? throw new ArgumentNullException(nameof(files));
        _actors = actors ?? throw new ArgumentNullException(nameof(actors));
        _links = links ?? throw new ArgumentNullException(nameof(links));
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
        _progress = progress ?? throw new ArgumentNullException(nameof(progress));
    }

    /// <summary>Someone is signed in for Project Sync and no open is already running.</summary>
    internal bool CanOpen => _actors.CurrentActor is not null && Volatile.Read(ref _running) == 0 && !_workspace.IsDisposingOrDisposed;

    internal async Task OpenAsync(CancellationToken cancellationToken)
    {
        // CanOpen alone could let two callers through; the exchange is what claims the flag, and
        // only the caller that turns 0 into 1 goes on. This return sits before the try, so a
        // losing caller does not reset the flag owned by the running call.
        if (!CanOpen || Interlocked.Exchange(ref _running, 1) != 0) return;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, which the save dialog,
            // notifications and workspace calls that follow run on.
            var selection = await _link.ChooseExistingAsync(cancellationToken).ConfigureAwait(true);
            // Null means the picker was dismissed; the finally block still clears the flag.
            if (selection is null) return;
            // A link counts only when actor and project both match and its local file still
            // exists. A link whose file was deleted falls through to a fresh download.
            var existing = _links.Snapshot().FirstOrDefault(link => link.Actor == selection.Actor && link.ProjectId == selection.ProjectId
                                                                    && File.Exists(link.LocalPath));
            if (existing is not null)
            {
                await _workspace.OpenAsync(existing.LocalPath, cancellationToken).ConfigureAwait(true);
                return;
            }
            // The suggested name is the sanitized title plus ".vlsp"; for example, the title "
            // My/Talk " becomes "My_Talk.vlsp".
            var target = await _files.ShowSaveDialogAsync(LocalizationManager.Instance.Get("ProjectSync_Open_SaveTitle"), "vlsp",
                [("CallaVia", "vlsp")], SafeFileName(selection.Title) + ".vlsp").ConfigureAwait(true);
            // A blank result means the save dialog was cancelled.
            if (string.IsNullOrWhiteSpace(target)) return;
            // The download needs a new file, so the flow stops with a warning instead of writing
            // over an existing one.
            if (File.Exists(target))
            {
                Warn("ProjectSync_Open_TargetExists");
                return;
            }
            // The linked source ends the download, open and link steps when either the caller's
            // token or the progress window's cancel action fires.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The presenter gets cancel.Cancel as its cancel callback; the returned handle is
            // disposed when the try block is left.
            using var progress = _progress.Show(LocalizationManager.Instance.Get("ProjectSync_Open_Downloading"), cancel.Cancel);
            // The returned head is kept and handed to LinkDownloadedAsync once the file is open.
            var head = await _controller.DownloadForOpenAsync(selection, target, cancel.Token).ConfigureAwait(true);
            progress.SetStatus(LocalizationManager.Instance.Get("ProjectSync_Open_Opening"));
            var document = await _workspace.OpenAsync(target, cancel.Token).ConfigureAwait(true);
            // A false result leaves the downloaded document open but unlinked, and the user only
            // gets a warning.
            if (!await _controller.LinkDownloadedAsync(document, selection, head, cancel.Token).ConfigureAwait(true))
                Warn("ProjectSync_Open_NotLinked");
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Only the exception type name goes to the log; the message itself is shown to the
            // user.
            DiagnosticsLogger.Warn(nameof(ProjectSyncCloudOpenInteraction), "Cloud open failed: " + exception.GetType().Name);
            _notifications.ShowError(LocalizationManager.Instance.Get("ProjectSync_Open_FailedTitle"), exception.Message);
        }
        finally { Volatile.Write(ref _running, 0); }
    }

    /// <summary>
    /// Both arguments resolve through localization, and every warning of this flow shares the
    /// failed-open title.
    /// </summary>
    private void Warn(string messageKey) =>
        _notifications.ShowWarning(LocalizationManager.Instance.Get("ProjectSync_Open_FailedTitle"), LocalizationManager.Instance.Get(messageKey));

    /// <summary>
    /// Trims the title and replaces each character invalid in file names with '_'. A title that is
    /// empty after trimming gives "presentation".
    /// </summary>
    private static string SafeFileName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string([.. title.Trim().Select(character => invalid.Contains(character) ? '_' : character)]);
        return name.Length == 0 ? "presentation" : name;
    }
}
