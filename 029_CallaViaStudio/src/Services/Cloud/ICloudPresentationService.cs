using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Storage.Client.Models;

namespace CallaVia.Studio.Services.Cloud;

/// <summary>
/// Service for managing presentations in cloud storage.
/// </summary>
public interface ICloudPresentationService
{
    /// <summary>
    /// Uploads a presentation file to the cloud.
    /// </summary>
    Task<CloudUploadResult> UploadPresentationAsync(
        string localFilePath,
        string displayName,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads a presentation from cloud to local storage.
    /// </summary>
    Task<string> DownloadPresentationAsync(
        Guid fileId,
        string? targetDirectory = null,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets list of presentations from cloud.
    /// </summary>
    Task<List<CloudPresentationInfo>> GetPresentationsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a presentation from cloud.
    /// </summary>
    Task<bool> DeletePresentationAsync(
        Guid fileId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Renames a presentation in cloud.
    /// </summary>
    Task<bool> RenamePresentationAsync(
        Guid fileId,
        string newName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets current storage usage info.
    /// </summary>
    Task<StorageInfoDto?> GetStorageInfoAsync(CancellationToken cancellationToken = default);
}
