using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Resources.Repository;
using CallaVia.Studio.Domain.Resources.Storage;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Services;
using CallaVia.Studio.Engine.Diagnostics;
using Project = CallaVia.Studio.Domain.Project.Project;

namespace CallaVia.Studio.Services;

/// <summary>
/// Opens and saves .vlsp project archives over the domain's ProjectArchiveService. Each project
/// gets a storage context: its own resource folder in the temp area (named by presentation id),
/// a content-addressed resource manager over that folder and an autosave manager.
/// </summary>
public sealed class ProjectArchiveOperations(
    IElementSerializer elementSerializer,
    IElementFactory elementFactory,
    TempFolderManager tempFolders,
    IProjectSnapshotProtector? snapshotProtector = null) : IProjectArchiveOperations, IProjectCloudArchiveOperations, IProjectArchiveStagedSaveOperations,
    IProjectArchiveConditionalSaveOperations
{
    private readonly IElementSerializer _elementSerializer = elementSerializer ?? throw new ArgumentNullException(nameof(elementSerializer));
    private readonly IElementFactory _elementFactory = elementFactory ?? throw new ArgumentNullException(nameof(elementFactory));
    private readonly TempFolderManager _tempFolders = tempFolders ?? throw new ArgumentNullException(nameof(tempFolders));

    public ProjectStorageContext CreateStorageContext(Guid sessionId, string? presentationId = null)
    {
        var id = string.IsNullOrWhiteSpace(presentationId) ? sessionId.ToString("N") : presentationId;
        var folder = _tempFolders.GetTempFolderPath(id);
        Directory.CreateDirectory(folder);
        var resources = new ResourceManager(new FileSystemResourceStorage(folder), new InMemoryResourceRepository());
        // The folder belongs to this context alone: it is removed when the context releases it,
        // off the caller's context, so a release on the UI thread does not wait on itself.
        return new ProjectStorageContext(sessionId, id, folder, resources,
            new AutoSaveManager(_tempFolders, CreateSerializer()),
            () => Task.Run(() => _tempFolders.CleanupTempFolderAsync(id)).GetAwaiter().GetResult());
    }

    public Project CreateNew(ProjectStorageContext storageContext)
    {
        ArgumentNullException.ThrowIfNull(storageContext);
        // A new presentation has its default title in the UI language, one blank slide and the standard output graph,
        // as the editor starts with; all are in place before its session takes the saved version, so it starts clean.
        var project = new Project { ResourceBasePath = storageContext.ResourceBasePath, Title = Localization.LocalizationManager.Instance.Get("ProjectTabs_NewPresentation") };
        project.CreateNewSlide();
        ViewModels.OutputGraph.OutputGraphPresets.PopulateStandardGraph(project.OutputGraph);
        return project;
    }

    public async Task<Project?> LoadAutoSaveAsync(ProjectStorageContext storageContext, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(storageContext);
        var project = await storageContext.AutoSaveManager
            .LoadAutoSaveAsync(storageContext.PresentationId, _elementFactory, cancellationToken).ConfigureAwait(false);
        if (project is not null && string.IsNullOrEmpty(project.ResourceBasePath))
            project.ResourceBasePath = storageContext.ResourceBasePath;
        if (project is not null) HydrateStreamingSecrets(project);
        return project;
    }

    public async Task<Project> LoadAsync(ProjectStorageContext storageContext, string canonicalFilePath,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(storageContext);
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalFilePath);
        // Resources are extracted into the context's folder; entries the app doesn't model are
        // kept so a later save writes them back.
        var (dto, extractedPath) = await CreateArchiveService()
            .LoadAsync(canonicalFilePath, storageContext.ResourceBasePath, cancellationToken,
                storageContext.PreservedOpaqueResourcePaths,
                inventory => storageContext.SetPreservedOpaqueResourcePaths(inventory))
            .ConfigureAwait(false);
        var project = new ProjectDeserializer(_elementFactory).CreatePresentation(dto);
        project.ResourceBasePath = extractedPath;
        HydrateStreamingSecrets(project);
        return project;
    }

    public async Task<long> SaveAsync(ProjectStorageContext storageContext, Project project, string canonicalFilePath,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(storageContext);
        ArgumentNullException.ThrowIfNull(project);
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalFilePath);
        // The snapshot is taken on the calling thread; the archive is written from it. The content
        // version it holds is returned, so the document counts as saved at that version.
        var version = project.ContentVersion;
        var snapshot = CreateSerializer().CaptureSnapshotWithCancellation(project, cancellationToken);
        await CreateArchiveService().SaveAsync(canonicalFilePath, snapshot, project.ResourceBasePath, ct: cancellationToken)
            .ConfigureAwait(false);
        return version;
    }

    public Task<long> SaveWithStagingAsync(ProjectStorageContext storageContext, Project project, string canonicalFilePath,
        Func<string, long, CancellationToken, Task>? beforeReplaceAsync, Action? afterReplace, CancellationToken cancellationToken) =>
        SaveInstalledAsync(storageContext, project, canonicalFilePath, null, beforeReplaceAsync, afterReplace, cancellationToken);

    Task<long> IProjectArchiveConditionalSaveOperations.SaveConditionalAsync(ProjectStorageContext storageContext, Project project,
        string? canonicalFilePath, ProjectArchiveWriteCondition condition, Func<string, long, CancellationToken, Task>? beforeReplaceAsync,
        Action? afterReplace, CancellationToken cancellationToken) =>
        SaveInstalledAsync(storageContext, project, canonicalFilePath, condition, beforeReplaceAsync, afterReplace, cancellationToken);

    private async Task<long> SaveInstalledAsync(ProjectStorageContext storageContext, Project project, string? canonicalFilePath,
        ProjectArchiveWriteCondition? condition, Func<string, long, CancellationToken, Task>? beforeReplaceAsync, Action? afterReplace,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalFilePath);
        // The archive is written beside the target and installed over it under the write condition
        // when one is given, so the installed file is the staging file itself; the callbacks run
        // just before and just after that install.
        var staging = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(canonicalFilePath))!,
            $".{Path.GetFileName(canonicalFilePath)}.{Guid.NewGuid():N}.staging");
        try
        {
            var version = await SaveAsync(storageContext, project, staging, cancellationToken).ConfigureAwait(false);
            if (beforeReplaceAsync is not null) await beforeReplaceAsync(staging, version, cancellationToken).ConfigureAwait(false);
            ProjectArchiveWriteCondition.Install(staging, canonicalFilePath, condition!, cancellationToken);
            afterReplace?.Invoke();
            return version;
        }
        finally { ProjectSync.ProjectSyncAtomicFile.TryDelete(staging); }
    }

    public Task SaveForCloudAsync(ProjectStorageContext storageContext, Project project, string? canonicalFilePath,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(storageContext);
        var target = canonicalFilePath ?? Path.Combine(storageContext.ResourceBasePath, "..",
            storageContext.PresentationId + ".cloud.vlsp");
        return SaveAsync(storageContext, project, Path.GetFullPath(target), cancellationToken);
    }

    // The file holds a streaming output's secret id only: its address and key come back from the protector's vault.
    private void HydrateStreamingSecrets(Project project) => (snapshotProtector as StreamingSecretPersistence)?.HydrateProject(project);

    private ProjectSerializer CreateSerializer() => new(_elementSerializer, true, snapshotProtector);

    private ProjectArchiveService CreateArchiveService() =>
        new(CreateSerializer(), message => DiagnosticsLogger.Warn("ProjectArchive", message));
}
