/*
 * Copies resource files into a per-presentation temp folder obtained from TempFolderManager. Each
 * copy goes under resources/images, resources/videos or resources/audio according to its resource
 * type, and gets a unique name. EnsureResourceInTempAsync is the lenient entry point: blank input
 * returns an empty string, while missing files and files already inside the temp folder come back
 * unchanged. Every other file goes through CopyResourceToTempAsync, which throws on blank or
 * missing input.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Domain.Services
{
    /// <summary>
    /// 资源复制服务，负责将资源文件复制到临时文件夹
    /// </summary>
    public class ResourceCopyService
    {
        private readonly TempFolderManager _tempFolderManager;
        /// <summary>
        /// The identifier keys the temp folder in TempFolderManager, so every copy for one
        /// presentation lands under the same root.
        /// </summary>
        private readonly string _presentationId;

        public ResourceCopyService(TempFolderManager tempFolderManager, string presentationId)
        {
            _tempFolderManager = tempFolderManager ?? throw new ArgumentNullException(nameof(tempFolderManager));
            _presentationId = presentationId ?? throw new ArgumentNullException(nameof(presentationId));
        }

        /// <summary>
        /// 复制资源文件到临时文件夹
        /// </summary>
        /// <param name="sourcePath">源文件路径</param>
        /// <param name="resourceType">资源类型</param>
        /// <returns>复制后的文件路径</returns>
        public async Task<string> CopyResourceToTempAsync(string sourcePath, ResourceType resourceType = ResourceType.Image)
        {
            // Unlike EnsureResourceInTempAsync, this method rejects blank and missing paths with
            // exceptions.
            if (string.IsNullOrWhiteSpace(sourcePath))
                throw new ArgumentException("Source path cannot be empty", nameof(sourcePath));

            if (!File.Exists(sourcePath))
                throw new FileNotFoundException("Source file not found", sourcePath);

            // 获取或创建临时文件夹
            var tempFolder = await _tempFolderManager.GetOrCreateTempFolderAsync(_presentationId);

            // 资源子文件夹直接从临时文件夹创建
            var resourcesFolder = Path.Combine(tempFolder, "resources");
            Directory.CreateDirectory(resourcesFolder);

            // 根据资源类型选择子文件夹
            var subFolder = resourceType switch
            {
                ResourceType.Image => Path.Combine(resourcesFolder, "images"),
                ResourceType.Video => Path.Combine(resourcesFolder, "videos"),
                ResourceType.Audio => Path.Combine(resourcesFolder, "audio"),
                _ => resourcesFolder
            };

            // Resource types other than Image, Video and Audio land directly in resources/.
            Directory.CreateDirectory(subFolder);

            // 生成目标文件名（使用相对路径结构）
            var fileName = GenerateUniqueFileName(sourcePath);
            var targetPath = Path.Combine(subFolder, fileName);

            // 检查是否已经复制过（通过比较路径）
            if (IsAlreadyCopied(sourcePath, tempFolder))
            {
                // A source already inside this presentation's temp folder is returned as is, and
                // no copy is made.
                return sourcePath;
            }

            try
            {
                // 复制文件
                await Task.Run(() => File.Copy(sourcePath, targetPath, overwrite: true));


                return targetPath;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 检查文件是否已经在临时文件夹中
        /// </summary>
        private bool IsAlreadyCopied(string path, string tempFolder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(tempFolder))
                return false;

            try
            {
                var fullPath = Path.GetFullPath(path);
                var tempFullPath = Path.GetFullPath(tempFolder);
                // Both paths are made absolute before the prefix test, which ignores case. Any
                // path that cannot be normalized counts as not copied.
                return fullPath.StartsWith(tempFullPath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 生成唯一的文件名
        /// </summary>
        private string GenerateUniqueFileName(string originalPath)
        {
            var extension = Path.GetExtension(originalPath);
            var fileName = Path.GetFileNameWithoutExtension(originalPath);
            var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            // The first 8 hex characters of a GUID, together with a UTC timestamp to the second,
            // keep repeated copies of one file apart. For example, photo.png becomes
            // photo_<timestamp>_<8 hex>.png.
            var guid = Guid.NewGuid().ToString("N").Substring(0, 8);

            return $"{fileName}_{timestamp}_{guid}{extension}";
        }

        /// <summary>
        /// 确保资源文件在临时文件夹中
        /// 如果已经在临时文件夹中，直接返回原路径
        /// 否则复制到临时文件夹并返回新路径
        /// </summary>
        public async Task<string> EnsureResourceInTempAsync(string sourcePath, ResourceType resourceType = ResourceType.Image)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
                return string.Empty;

            // 检查文件是否存在
            if (!File.Exists(sourcePath))
                return sourcePath; // 文件不存在，返回原路径

            // 获取临时文件夹路径
            var tempFolder = await _tempFolderManager.GetOrCreateTempFolderAsync(_presentationId);

            // 检查是否已经在临时文件夹中
            if (IsAlreadyCopied(sourcePath, tempFolder))
            {
                // Returning early here keeps files that are already temp copies from being copied
                // again under a new name.
                return sourcePath; // 已经在临时文件夹中，直接返回
            }

            // 不在临时文件夹中，需要复制
            return await CopyResourceToTempAsync(sourcePath, resourceType);
        }
    }
}
