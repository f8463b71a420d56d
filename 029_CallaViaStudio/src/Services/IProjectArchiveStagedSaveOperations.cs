/*
 * Saves a project through staging to a required canonical path, returning a long, with an optional
 * async hook before replacement and an optional callback after it.
 */
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

interface IProjectArchiveStagedSaveOperations
{
    Task<long> SaveWithStagingAsync(
        ProjectStorageContext storageContext,
        Project project,
        string canonicalFilePath,
        Func<string, long, CancellationToken, Task>? beforeReplaceAsync,
        Action? afterReplace,
        CancellationToken cancellationToken);
}
