using System.IO;
using System.IO.Compression;
using CallaVia.Studio.Domain.Archives;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Services;

namespace CallaVia.Studio.Domain.Project;

/// <summary>
/// Convenience extension and helper methods for the <see cref="Project"/> class.
/// Contains archive loading, validation, and auto-save helpers.
/// </summary>
public static class ProjectExtensions
{
    /// <summary>
    /// Performs an auto-save (debounced) for this presentation.
    /// </summary>
    /// <param name="project">The presentation to save.</param>
    /// <param name="presentationId">Unique ID for this presentation.</param>
    /// <param name="autoSaveManager">Optional auto-save manager instance.</param>
    /// <param name="force">If true, bypass debouncing and save immediately.</param>
    /// <returns>Result containing success status and message.</returns>
    public static async Task<AutoSaveResult> AutoSaveAsync(
        this Domain.Project.Project project,
        string presentationId,
        IAutoSaveManager? autoSaveManager = null,
        bool force = false)
    {
        // A new manager per call keeps no debounce state between calls, so pass a shared instance
        // if debouncing should span saves.
        autoSaveManager ??= new AutoSaveManager();
        return await autoSaveManager.AutoSaveAsync(project, presentationId, force).ConfigureAwait(false);
    }

    /// <summary>
    /// Load presentation from .glsmark archive file.
    /// Includes resource extraction and slide creation.
    /// </summary>
    /// <param name="archivePath">Path to .glsmark archive file.</param>
    /// <param name="elementFactory">Factory to create scene elements from deserialized data.</param>
    /// <param name="presentationId">Optional: existing presentation ID to use.</param>
    /// <returns>Loaded presentation.</returns>
    public static async Task<Project> LoadFromArchiveAsync(
        string archivePath,
        IElementFactory elementFactory,
        string? presentationId = null)
    {
        // The cast yields null when the factory does not also implement IElementSerializer, and
        // the serializer is then built without an element serializer.
        var archiveService = new ProjectArchiveService(new ProjectSerializer(elementFactory as IElementSerializer));
        (ProjectDto dto, string _) = await archiveService.LoadAsync(archivePath);
        ProjectDeserializer deserializer = new ProjectDeserializer(elementFactory);

        // The presentation ID parameter is not used; the deserializer alone decides the identity
        // of the result.
        return deserializer.CreatePresentation(dto);
    }

    /// <summary>
    /// Read only the archive manifest and project.json from a .glsmark file.
    /// Useful for preview.
    /// </summary>
    /// <param name="archivePath">Path to .glsmark archive file.</param>
    /// <returns>Basic information about the presentation or null on failure.</returns>
    public static async Task<PresentationInfo?> GetArchiveInfoAsync(string archivePath)
    {
        try
        {
            // Extract project.json from archive and parse
            var archiveService = new ProjectArchiveService(new ProjectSerializer(null));
            (ProjectDto dto, string tempDir) = await archiveService.LoadAsync(archivePath);

            // The archive is loaded only for its manifest, so the extracted files are removed at
            // once; a failed delete is ignored because the info is already read.
            if (Directory.Exists(tempDir))
            {
                try { Directory.Delete(tempDir, true); } catch { }
            }

            // A missing title becomes "Untitled" and a missing scene list counts as zero slides.
            return new PresentationInfo
            {
                Title = dto.Title ?? "Untitled",
                SlideCount = dto.Scenes?.Count ?? 0,
            };
        }
        catch
        {
            // Any failure, including a missing file or a malformed archive, is reported as null
            // rather than thrown.
            return null;
        }
    }

    /// <summary>
    /// Verify basic structure of .glsmark archive file.
    /// Checks that project.json exists.
    /// </summary>
    /// <param name="archivePath">Path to .glsmark archive file.</param>
    /// <returns>True if archive appears valid.</returns>
    public static bool IsValidArchive(string archivePath)
    {
        try
        {
            // Checking first avoids an exception for the common missing-file case; the catch below
            // still covers unreadable or non-zip files.
            if (!File.Exists(archivePath)) return false;

            using var zipArchive = ZipFile.OpenRead(archivePath);
            // Only an entry at the archive root named exactly "project.json" counts; case and
            // folder prefixes matter.
            return zipArchive.Entries.Any(e => string.Equals(e.FullName, "project.json", StringComparison.Ordinal));
        }
        catch
        {
            return false;
        }
    }


    /// <summary>
    /// Get the number of resources referenced by this presentation.
    /// </summary>
    /// <param name="project">The presentation to analyze.</param>
    /// <returns>Total count of resource references.</returns>
    public static int GetResourceCount(this Domain.Project.Project project)
    {
        var dto = project.ToDto();
        // Counts every collected path as returned, so duplicates count only if the DTO helper
        // keeps them.
        return dto.GetAllResourcePaths(project.ResourceBasePath).Count;
    }

    /// <summary>
    /// Get list of resources that are missing or inaccessible.
    /// </summary>
    /// <param name="project">The presentation to check.</param>
    /// <returns>List of resource paths that don't exist.</returns>
    public static List<string> GetMissingResources(this Domain.Project.Project project)
    {
        var dto = project.ToDto();
        var missingResources = new List<string>();

        foreach (var resource in dto.GetAllResourceReferences())
        {
            // Empty references are skipped so unset slots are not reported missing; a relative
            // path resolves against the project's resource base path, as it does when saving.
            string fullPath = string.IsNullOrEmpty(project.ResourceBasePath)
                ? resource.Path
                : Path.Combine(project.ResourceBasePath, resource.Path);
            if (!resource.IsEmpty && !File.Exists(fullPath))
            {
                missingResources.Add(resource.Path);
            }
        }

        return missingResources;
    }

    /// <summary>
    /// Save the presentation to an archive file.
    /// </summary>
    /// <param name="project">The presentation to save.</param>
    /// <param name="archivePath">Path where to save the .glsmark file.</param>
    /// <param name="presentationId">Unique ID for this presentation.</param>
    /// <param name="elementSerializer">Optional serializer for scene elements.</param>
    /// <param name="resourceBasePath">Base path to resolve relative resource paths.</param>
    /// <returns>True if successful, false otherwise.</returns>
    public static async Task<bool> SaveToArchiveAsync(
        this Domain.Project.Project project,
        string archivePath,
        string? presentationId = null,
        IElementSerializer? elementSerializer = null,
        string? resourceBasePath = null)
    {
        try
        {
            var archiveService = new ProjectArchiveService(new ProjectSerializer(elementSerializer));
            var dto = project.ToDto(elementSerializer);
            // An explicit base path overrides the project's own, letting callers resolve relative
            // resources from another folder.
            string resourceBase = resourceBasePath ?? project.ResourceBasePath;
            await archiveService.SaveAsync(archivePath, dto, resourceBase);
            return true;
        }
        catch (Exception)
        {
            // Every exception is turned into false, so callers get no detail about why the save
            // failed.
            return false;
        }
    }

    /// <summary>
    /// Check if presentation is ready for archiving (no missing resources).
    /// </summary>
    /// <param name="project">The presentation to check.</param>
    /// <returns>True if all resources are available.</returns>
    public static bool IsReadyForArchiving(this Domain.Project.Project project)
    {
        // Builds the full missing list just to test emptiness; resources may vanish between this
        // check and the save.
        return project.GetMissingResources().Count == 0;
    }

}
