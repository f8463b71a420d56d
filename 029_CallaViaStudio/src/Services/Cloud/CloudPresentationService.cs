/*
 * Uploads, lists, downloads, renames and deletes .vlsp presentation files through an
 * IStorageClient, turning storage-layer results into simple outcomes. Upload checks the local file
 * and the server's free space before streaming the file. It reports every failure as a
 * CloudUploadResult with a message instead of throwing. The other operations also catch exceptions
 * and return null, false or an empty list, so callers receive a value rather than an exception.
 * Progress is reported at fixed milestones, not per byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Storage.Client;
using CallaVia.Studio.Auth;
using CallaVia.Storage.Client.Models;

namespace CallaVia.Studio.Services.Cloud
{
    /// <summary>
    /// Result of a cloud upload operation
    /// </summary>
    public record CloudUploadResult
    {
        /// <summary>
        /// Whether the upload was successful
        /// </summary>
        public bool Success { get; init; }

        /// <summary>
        /// ID of the uploaded file in cloud storage
        /// </summary>
        public Guid? FileId { get; init; }

        /// <summary>
        /// Error message if upload failed
        /// </summary>
        public string? ErrorMessage { get; init; }

        /// <summary>
        /// Size of the uploaded file in bytes
        /// </summary>
        public long FileSizeBytes { get; init; }
    }

    /// <summary>
    /// Information about a presentation stored in the cloud
    /// </summary>
    public record CloudPresentationInfo
    {
        /// <summary>
        /// Unique file ID in cloud storage
        /// </summary>
        public Guid Id { get; init; }

        /// <summary>
        /// File name (e.g., "presentation_2026-01-23.vlsp")
        /// </summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>
        /// Size of the file in bytes
        /// </summary>
        public long SizeBytes { get; init; }

        /// <summary>
        /// Size of the file in megabytes (calculated)
        /// </summary>
        public double SizeMB => SizeBytes / (1024.0 * 1024.0);

        /// <summary>
        /// Date and time when the file was uploaded
        /// </summary>
        public DateTime UploadedAt { get; init; }

        /// <summary>
        /// File last update timestamp
        /// </summary>
        public DateTime UpdatedAt { get; init; }
    }

    /// <summary>
    /// Service for uploading presentations to cloud storage
    /// Uses CallaVia.Storage.Client for communication with the cloud storage API
    /// Maximum file size: 200 MB
    /// </summary>
    public class CloudPresentationService : ICloudPresentationService
    {
        /// <summary>
        /// The only dependency. Every remote call goes through it, and the service keeps no other
        /// state.
        /// </summary>
        private readonly IStorageClient _storageClient;
        /// <summary>
        /// 200 × 1024 × 1024 = 209,715,200 bytes. A file of exactly this size is accepted because
        /// the check is strictly greater-than.
        /// </summary>
        private const long MaxFileSizeBytes = 200 * 1024 * 1024; // 200 MB
        /// <summary>
        /// Every upload is sent with this generic binary type, whatever displayName says.
        /// </summary>
        private const string ContentType = "application/octet-stream";

        public CloudPresentationService(IStorageClient storageClient)
        {
            _storageClient = storageClient ?? throw new ArgumentNullException(nameof(storageClient));
        }

        /// <summary>
        /// Creates a CloudPresentationService with default configuration
        /// </summary>
        public static CloudPresentationService CreateDefault()
        {
            // The bearer token is read from AuthManager once, when this client is built, so every
            // later request from this instance carries that same value. A null AccessToken still
            // results in an Authorization header being set.
            var httpClient = new HttpClient
            {
                BaseAddress = new Uri("https://api.storage.example"),
                DefaultRequestHeaders =
                {
                    Authorization = new AuthenticationHeaderValue(
                        "Bearer",
                        Auth.AuthManager.Service.AccessToken ?? string.Empty)
                }
            };
            // The HttpClient is handed to StorageClient and not kept by the service.
            var storageClient = new StorageClient(httpClient);
            return new CloudPresentationService(storageClient);
        }

        /// <summary>
        /// Uploads a presentation file to cloud storage
        /// </summary>
        /// <param name="localFilePath">Local path to .vlsp file</param>
        /// <param name="displayName">Display name in cloud (e.g. "My Lecture.vlsp")</param>
        /// <param name="progress">Upload progress (0-100)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Upload result with file ID or error</returns>
        public async Task<CloudUploadResult> UploadPresentationAsync(
            string localFilePath,
            string displayName,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Every path returns a CloudUploadResult. Exceptions from file access, the storage
            // client or cancellation are caught below and turned into messages.
            try
            {
                // Check file existence
                if (!File.Exists(localFilePath))
                {
                    return new CloudUploadResult
                    {
                        Success = false,
                        ErrorMessage = "Файл не найден"
                    };
                }

                // Check file size
                var fileInfo = new FileInfo(localFilePath);
                // Example: a 250 MB file has Length 262,144,000, which exceeds 209,715,200, and
                // the message shows 250.00 МБ.
                if (fileInfo.Length > MaxFileSizeBytes)
                {
                    return new CloudUploadResult
                    {
                        Success = false,
                        ErrorMessage = $"Размер файла превышает максимально допустимый (200 МБ). " +
                                      $"Текущий размер: {fileInfo.Length / 1024.0 / 1024.0:F2} МБ"
                    };
                }

                // Check available storage space
    var storageInfo = await _storageClient.GetStorageInfoAsync(cancellationToken);
                // If storage info is null, the quota check is skipped and the upload goes ahead.
                // Only AvailableBytes decides; the used and maximum figures are for the message.
                if (storageInfo != null && storageInfo.AvailableBytes < fileInfo.Length)
                {
                    return new CloudUploadResult
                    {
                        Success = false,
                        ErrorMessage = $"Недостаточно места в хранилище.\n" +
                                      $"Использовано: {storageInfo.TotalStorageUsed / 1024.0 / 1024.0:F2} МБ\n" +
                                      $"Максимум: {storageInfo.MaxStorageBytes / 1024.0 / 1024.0:F2} МБ\n" +
                                      $"Доступно: {storageInfo.AvailableBytes / 1024.0 / 1024.0:F2} МБ\n" +
                                      $"Требуется: {fileInfo.Length / 1024.0 / 1024.0:F2} МБ"
                    };
                }

                // Upload file
                progress?.Report(0);

                // The file is opened only after every check has passed. await using keeps the
                // stream open until the method returns, which is after UploadFileAsync completes.
                await using var fileStream = File.OpenRead(localFilePath);

                // displayName, not the local file name, becomes the stored name.
                var uploadResult = await _storageClient.UploadFileAsync(
                    displayName,
                    ContentType,
                    fileStream,
                    cancellationToken);

                // Success needs both the flag and a returned file record. A success flag with no
                // File falls through to the failure result below.
                if (uploadResult.Success && uploadResult.File != null)
                {
                    // Only 0 and 100 are reported; nothing is reported while the stream is being
                    // sent.
                    progress?.Report(100);

                    return new CloudUploadResult
                    {
                        Success = true,
                        FileId = uploadResult.File.Id,
                        FileSizeBytes = fileInfo.Length
                    };
                }

                // A failed upload with no message from the client gets a generic fallback text.
                return new CloudUploadResult
                {
                    Success = false,
                    ErrorMessage = uploadResult.ErrorMessage ?? "Неизвестная ошибка при загрузке"
                };
            }
            catch (OperationCanceledException)
            {
                // This catch must stay before the general one so cancellation gets its own
                // message. TaskCanceledException from HTTP calls also lands here, because it
                // derives from OperationCanceledException.
                return new CloudUploadResult
                {
                    Success = false,
                    ErrorMessage = "Загрузка отменена пользователем"
                };
            }
            catch (Exception ex)
            {
                return new CloudUploadResult
                {
                    Success = false,
                    ErrorMessage = $"Ошибка при загрузке: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Downloads a presentation file from cloud storage
        /// </summary>
        /// <param name="fileId">Cloud storage file ID</param>
        /// <param name="targetDirectory">Directory to save the file (default: user's profile folder)</param>
        /// <param name="progress">Download progress (0-100)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Path to downloaded file, or null if failed</returns>
        public async Task<string?> DownloadPresentationAsync(
            Guid fileId,
            string? targetDirectory = null,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Returns the written path. It returns null when the file record or its content is
            // missing, or when any step throws.
            try
            {
                progress?.Report(0);

                // Get file info to obtain original filename
                var fileInfo = await _storageClient.GetFileAsync(fileId, cancellationToken);
                if (fileInfo == null)
                {
                    return null;
                }

                // Determine target path
                var directory = targetDirectory
                    ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                // Ensure directory exists
                if (!Directory.Exists(directory))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(directory);
                }

                // Generate unique filename
                var targetPath = Path.Combine(directory, Path.GetFileName(fileInfo.OriginalFileName));
                // Path.GetFileName keeps only the last segment of the stored name, and the base
                // name and extension below are taken the same way.
                var counter = 1;
                var baseName = Path.GetFileNameWithoutExtension(fileInfo.OriginalFileName);
                var extension = Path.GetExtension(fileInfo.OriginalFileName);

                // Never overwrites an existing file. If Talk.vlsp exists, it tries "Talk
                // (1).vlsp", then "Talk (2).vlsp", and so on until a path is free.
                while (File.Exists(targetPath))
                {
                    targetPath = Path.Combine(directory, $"{baseName} ({counter}){extension}");
                    counter++;
                }

                // The milestones 0, 25, 50 and 100 mark stages, not bytes. Nothing is reported
                // during the copy itself.
                progress?.Report(25);

                // Download file
                var downloadResult = await _storageClient.DownloadFileAsync(
                    fileId,
                    cancellationToken);

                if (downloadResult == null)
                {
                    return null;
                }

                progress?.Report(50);

                // Takes over the returned stream so it is disposed when the method exits.
                await using var downloadStream = downloadResult;
                await using var targetStream = File.Create(targetPath);
                // The copy honours the token. Cancellation lands in the OperationCanceledException
                // catch and returns null.
                await downloadStream.CopyToAsync(targetStream, cancellationToken);

                progress?.Report(100);

                return targetPath;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets list of presentations from cloud storage
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>List of presentation info</returns>
        public async Task<List<CloudPresentationInfo>> GetPresentationsAsync(
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The server returns all files, and filtering to .vlsp happens here, ignoring
                // case, so "Talk.VLSP" is included. Results are sorted with the newest upload
                // first.
                var files = await _storageClient.GetFilesAsync(cancellationToken);

                return files
                    .Where(f => f.OriginalFileName.EndsWith(".vlsp", StringComparison.OrdinalIgnoreCase))
                    .Select(f => new CloudPresentationInfo
                    {
                        Id = f.Id,
                        Name = f.OriginalFileName,
                        SizeBytes = f.SizeBytes,
                        UploadedAt = f.UploadedAt,
                        UpdatedAt = f.UpdatedAt
                    })
                    .OrderByDescending(p => p.UploadedAt)
                    .ToList();
            }
            catch (Exception)
            {
                // Any failure yields an empty list, which looks the same as an account with no
                // presentations.
                return new List<CloudPresentationInfo>();
            }
        }

        /// <summary>
        /// Deletes a presentation from cloud storage
        /// </summary>
        /// <param name="fileId">Cloud storage file ID to delete</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if deleted successfully</returns>
        public async Task<bool> DeletePresentationAsync(
            Guid fileId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The client's own boolean is returned as is; only exceptions are turned into
                // false.
                return await _storageClient.DeleteFileAsync(fileId, cancellationToken);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Renames a presentation in cloud storage
        /// </summary>
        /// <param name="fileId">File ID</param>
        /// <param name="newName">New file name</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if renamed successfully</returns>
        public async Task<bool> RenamePresentationAsync(
            Guid fileId,
            string newName,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Ensure .vlsp extension
                if (!newName.EndsWith(".vlsp", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "Lecture" becomes "Lecture.vlsp", while "Lecture.VLSP" is left
                    // unchanged.
                    newName += ".vlsp";
                }

                return await _storageClient.RenameFileAsync(fileId, newName, cancellationToken);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets storage information (used space, limit, etc.)
        /// </summary>
        public async Task<StorageInfoDto?> GetStorageInfoAsync(
            CancellationToken cancellationToken = default)
        {
            try
            {
                // This is the same call UploadPresentationAsync uses for its quota check. Any
                // exception is turned into null.
                return await _storageClient.GetStorageInfoAsync(cancellationToken);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
