/*
 * Saves a project to an archive under a write condition and returns a long; the canonical path may
 * be null, and an optional async hook and callback run around replacement.
 */
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

interface IProjectArchiveConditionalSaveOperations
{
    Task<long> SaveConditionalAsync(
        ProjectStorageContext storageContext,
        Project project,
        string? canonicalFilePath,
        ProjectArchiveWriteCondition condition,
        Func<string, long, CancellationToken, Task>? beforeReplaceAsync,
        Action? afterReplace,
        CancellationToken cancellationToken);
}
