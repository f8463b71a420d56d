using System;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Domain.Resources;

/// <summary>
/// Calls are keyed by presentation id, one autosave slot per presentation.
/// </summary>
public interface IAutoSaveManager
{
    /// <summary>
    /// Saves a crash-recovery project snapshot. The optional cancellation
    /// timeout listens only while admitting the snapshot producer; once a
    /// snapshot exists, the saver owns it under its captured instance
    /// independently of the caller's cancellation token.
    /// </summary>
    Task<AutoSaveResult> AutoSaveAsync(Project.Project project, string presentationId, bool force = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Null means no autosave could be loaded for that presentation.
    /// </summary>
    Task<Project.Project?> LoadAutoSaveAsync(
        string presentationId,
        IElementFactory elementFactory,
        CancellationToken cancellationToken);
    AutoSaveInfo GetAutoSaveInfo(string presentationId);
    Task<bool> DeleteAutoSaveAsync(string presentationId);
    /// <summary>
    /// Returns the count of autosaves removed as older than maxAge.
    /// </summary>
    Task<int> CleanupOldAutoSavesAsync(TimeSpan maxAge);
    bool IsAutoSaveEnabled { get; set; }
    TimeSpan AutoSaveInterval { get; set; }
}
