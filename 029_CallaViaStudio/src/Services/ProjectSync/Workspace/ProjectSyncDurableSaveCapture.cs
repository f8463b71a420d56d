/*
 * Records, for one durable save operation, the document path and the cloud link captured with it,
 * with an optional journal save order. Construction refuses an empty operation id. It also refuses
 * a link whose LocalPath differs from the absolute form of the saved path.
 */
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Integration;

namespace CallaVia.Studio.Services.ProjectSync.Workspace;

internal sealed record ProjectSyncDurableSaveCapture
{
    internal ProjectSyncDurableSaveCapture(
        Guid operationId,
        string canonicalPath,
        ProjectSyncCloudLink link,
        ProjectSyncJournalSaveOrder? saveOrder = null)
    {
        if (operationId == Guid.Empty) throw new ArgumentException("Operation identity cannot be empty.", nameof(operationId));
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalPath);
        ArgumentNullException.ThrowIfNull(link);
        var fullPath = Path.GetFullPath(canonicalPath);
        // Case sensitivity comes from PathComparison. For example, "C:\P\a.cvp" against a link
        // path "c:\p\a.cvp" passes only if that comparison ignores case.
        if (!string.Equals(fullPath, link.LocalPath, ProjectSyncPersistenceValidation.PathComparison()))
            throw new ArgumentException("Captured link path does not match the saved document path.", nameof(link));
        OperationId = operationId;
        CanonicalPath = fullPath;
        Link = link;
        SaveOrder = saveOrder;
    }

    internal Guid OperationId { get; }
    internal string CanonicalPath { get; }
    internal ProjectSyncCloudLink Link { get; }
    internal ProjectSyncJournalSaveOrder? SaveOrder { get; }
}
