/*
 * Packs a PresentationDto and the files it references into a zip archive, and unpacks such an
 * archive into a DTO plus an extraction folder. Saving stages everything in a fresh temp folder.
 * Referenced files are copied under resources/ with SHA-256 deduplication, the DTO's paths are
 * rewritten in place to archive-relative paths, presentation.json is written, and the folder is
 * zipped. Loading extracts the zip, reads presentation.json, and deletes every file under
 * resources/ whose path no slide or element references. Both directions look for references in
 * slide backgrounds, element resources, and the resourcePath and sourceUrl element properties, and
 * skip network URLs only for those two properties.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Domain.Services
{
    /// <summary>
    /// 演示文稿归档服务，处理演示文稿的压缩和解压
    /// </summary>
    public class PresentationArchiveService
    {
        private readonly PresentationSerializer _serializer;
        /// <summary>
        /// This stays null unless SetResourceManager is called. While it is null, LoadAsync skips
        /// registration and ProcessResourcePath never tries to keep a file's earlier
        /// archive-relative path.
        /// </summary>
        private IResourceManager _resourceManager;

        public PresentationArchiveService(PresentationSerializer serializer)
        {
            _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
        }

        public void SetResourceManager(IResourceManager resourceManager)
        {
            _resourceManager = resourceManager;
        }

        /// <summary>
        /// 将演示文稿保存为归档文件
        /// </summary>
        public async Task SaveAsync(string archivePath, PresentationDto presentation, string resourceBasePath = null)
        {
            // The caller's DTO is mutated. After a successful save, its resource paths point into
            // the archive layout, such as resources/images/<guid>.png, and no longer at the source
            // files.
            if (presentation == null)
                throw new ArgumentNullException(nameof(presentation));

            // Each call stages in its own GUID-named folder, so concurrent saves never share a
            // staging directory.
            var tempPath = Path.Combine(Path.GetTempPath(), $"vlsp_{Guid.NewGuid()}");

            try
            {
                Directory.CreateDirectory(tempPath);

                // 收集并处理所有资源文件
                await PrepareResourcesForArchive(presentation, tempPath, resourceBasePath);

                // 序列化演示文稿元数据
                var json = _serializer.SerializeToJson(presentation);
                // The JSON is produced after PrepareResourcesForArchive has rewritten the paths,
                // so it holds archive-relative references. LoadAsync requires this exact file name
                // at the archive root.
                await File.WriteAllTextAsync(Path.Combine(tempPath, "presentation.json"), json);

                // 创建归档
                if (File.Exists(archivePath))
                    File.Delete(archivePath);

                // Any existing archive is deleted first, because CreateFromDirectory throws if the
                // destination file already exists. Passing false for the base directory puts
                // presentation.json and resources/ at the zip root, which is where LoadAsync
                // expects them.
                ZipFile.CreateFromDirectory(tempPath, archivePath, CompressionLevel.Optimal, false);
            }
            finally
            {
                // 清理临时文件
                if (Directory.Exists(tempPath))
                {
                    // Cleanup errors are ignored, so they neither replace an exception thrown
                    // during the save nor turn a successful save into a failure.
                    try { Directory.Delete(tempPath, true); } catch { }
                }
            }
        }

        /// <summary>
        /// 从归档文件加载演示文稿
        /// </summary>
        public async Task<(PresentationDto Presentation, string TempFolder)> LoadAsync(
            string archivePath,
            string destinationFolder = null)
        {
            if (!File.Exists(archivePath))
                throw new FileNotFoundException("Archive file not found", archivePath);

            // The default folder sits under the temp path's CallaViaStudio directory.
            // ProcessResourcePath checks for this same base, so a resource taken from a loaded
            // archive keeps its resources/... path when it is saved again.
            var tempFolder = destinationFolder ?? Path.Combine(
                Path.GetTempPath(),
                "CallaViaStudio",
                Guid.NewGuid().ToString());

            try
            {
                Directory.CreateDirectory(tempFolder);
                // ExtractToDirectory does not overwrite by default, so a supplied
                // destinationFolder that already holds a file of the same name makes the load
                // fail.
                ZipFile.ExtractToDirectory(archivePath, tempFolder);

                var jsonPath = Path.Combine(tempFolder, "presentation.json");
                if (!File.Exists(jsonPath))
                    throw new FileNotFoundException("Presentation metadata not found in archive");

                var json = await File.ReadAllTextAsync(jsonPath);
                // The returned DTO keeps archive-relative paths, and callers resolve them against
                // the returned folder.
                var dto = _serializer.DeserializeFromJson(json);

                // 如果有资源管理器，预先注册资源
                if (_resourceManager != null)
                {
                    await RegisterAllResourcesAsync(dto);
                }

                // 收集所有实际使用的资源路径
                var usedResourcePaths = CollectUsedResourcePaths(dto);

                // 清理临时目录中未使用的资源文件
                await CleanupUnusedResources(tempFolder, usedResourcePaths);

                // On success the extraction folder is left on disk and belongs to the caller. The
                // method never deletes it on this path.
                return (dto, tempFolder);
            }
            catch
            {
                // On any failure a generated extraction folder is removed; a caller-supplied
                // destinationFolder is left in place. The original exception is rethrown.
                if (destinationFolder == null && Directory.Exists(tempFolder))
                {
                    try { Directory.Delete(tempFolder, true); } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// 收集DTO中所有实际使用的资源路径
        /// </summary>
        private HashSet<string> CollectUsedResourcePaths(PresentationDto dto)
        {
            // The case-insensitive comparer matches the mapping used while saving, so
            // "Resources/A.png" and "resources/a.png" count as one reference.
            var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (dto.Slides != null)
            {
                foreach (var slide in dto.Slides)
                {
                    // 收集背景资源
                    if (slide.BackgroundResource != null && !slide.BackgroundResource.IsEmpty)
                    {
                        // Background and element Resource paths are added without the URL check
                        // that the two properties get below.
                        usedPaths.Add(slide.BackgroundResource.Path);
                    }

                    // 收集元素资源
                    if (slide.Elements != null)
                    {
                        foreach (var element in slide.Elements)
                        {
                            // 收集元素的资源引用
                            if (element.Resource != null && !element.Resource.IsEmpty)
                            {
                                usedPaths.Add(element.Resource.Path);
                            }

                            // 收集Properties中的资源路径
                            if (element.Properties != null)
                            {
                                // 视频和音频的资源路径
                                if (element.Properties.TryGetValue("resourcePath", out var resourcePath))
                                {
                                    // Property values may arrive as strings or as JsonElement, so
                                    // they are normalized before the checks.
                                    var path = ExtractStringFromObject(resourcePath);
                                    if (!string.IsNullOrEmpty(path) && !IsDirectUrl(path))
                                    {
                                        usedPaths.Add(path);
                                    }
                                }

                                // WebVideo的视频URL（也可能是本地路径）
                                if (element.Properties.TryGetValue("sourceUrl", out var sourceUrl))
                                {
                                    var url = ExtractStringFromObject(sourceUrl);
                                    if (!string.IsNullOrEmpty(url) && !IsDirectUrl(url))
                                    {
                                        usedPaths.Add(url);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return usedPaths;
        }

        /// <summary>
        /// 判断是否为直接URL（如流媒体地址）
        /// </summary>
        private static bool IsDirectUrl(string path)
        {
            return path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 从对象中提取字符串值
        /// </summary>
        private string ExtractStringFromObject(object obj)
        {
            if (obj == null) return null;

            if (obj is string str)
                return str;

            if (obj is System.Text.Json.JsonElement jsonElement)
            {
                if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.String)
                    return jsonElement.GetString();
            }

            // A JsonElement that is not a string, and any other object, falls through to ToString.
            // A numeric JsonElement therefore yields its text, such as "42".
            return obj.ToString();
        }

        /// <summary>
        /// 清理临时目录中未被引用的资源文件
        /// </summary>
        private async Task CleanupUnusedResources(string tempFolder, HashSet<string> usedPaths)
        {
            // Only files under resources/ are candidates for removal, so presentation.json and
            // anything else at the root stay.
            var resourcesDir = Path.Combine(tempFolder, "resources");
            if (!Directory.Exists(resourcesDir))
                return;

            // 获取所有资源文件
            var allFiles = Directory.GetFiles(resourcesDir, "*", SearchOption.AllDirectories);

            foreach (var file in allFiles)
            {
                // 获取相对于临时文件夹的相对路径
                var relativePath = Path.GetRelativePath(tempFolder, file).Replace(Path.DirectorySeparatorChar, '/');

                // 检查这个文件是否被使用
                var isUsed = usedPaths.Any(p => p.Replace(Path.DirectorySeparatorChar, '/').Equals(relativePath, StringComparison.OrdinalIgnoreCase));

                if (!isUsed)
                {
                    // 删除未使用的文件
                    try
                    {
                        // A file that cannot be deleted simply stays in place.
                        File.Delete(file);
                    }
                    catch { }
                }
            }

            // 清理空的子目录
            await Task.Run(() => DeleteEmptyDirectories(resourcesDir));
        }

        /// <summary>
        /// 递归删除空目录
        /// </summary>
        private void DeleteEmptyDirectories(string directory)
        {
            // Children are handled first, so a parent left empty after its subfolders are removed
            // is deleted too. Even resourcesDir itself goes if nothing remains in it.
            foreach (var subDir in Directory.GetDirectories(directory))
            {
                DeleteEmptyDirectories(subDir);
            }

            if (!Directory.EnumerateFileSystemEntries(directory).Any())
            {
                try
                {
                    // The non-recursive Delete throws on a non-empty directory, and any such
                    // failure is ignored.
                    Directory.Delete(directory);
                }
                catch { }
            }
        }

        /// <summary>
        /// 准备归档所需的资源文件，复制到归档目录
        /// </summary>
        private async Task PrepareResourcesForArchive(PresentationDto dto, string archiveFolder, string resourceBasePath)
        {
            // 创建资源目录，不再区分类型
            var resourcesDir = Path.Combine(archiveFolder, "resources");
            // The resources and images folders are created even when the DTO references no files.
            Directory.CreateDirectory(resourcesDir);

            // 预创建常用子目录
            Directory.CreateDirectory(Path.Combine(resourcesDir, "images"));

            // 创建映射表：原始路径 -> 归档中的相对路径
            var resourceMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The mapping is keyed by the path string exactly as it appears in the DTO.
            // processedHashes holds the content hashes of files copied during this save.
            var processedHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (dto.Slides != null)
            {
                foreach (var slide in dto.Slides)
                {
                    // 处理背景资源
                    if (slide.BackgroundResource != null && !slide.BackgroundResource.IsEmpty)
                    {
                        // Backgrounds are processed before each slide's elements. The first place
                        // a path appears decides where its file is copied.
                        await ProcessResourcePath(
                            slide.BackgroundResource.Path,
                            resourceMapping,
                            processedHashes,
                            archiveFolder,
                            resourceBasePath);
                    }

                    // 处理元素资源
                    if (slide.Elements != null)
                    {
                        foreach (var element in slide.Elements)
                        {
                            // 处理元素资源
                            if (element.Resource != null && !element.Resource.IsEmpty)
                            {
                                await ProcessResourcePath(
                                    element.Resource.Path,
                                    resourceMapping,
                                    processedHashes,
                                    archiveFolder,
                                    resourceBasePath);
                            }

                            // 处理Properties中的资源路径
                            if (element.Properties != null)
                            {
                                // 视频和音频的资源路径
                                if (element.Properties.TryGetValue("resourcePath", out var resourcePath))
                                {
                                    var path = ExtractStringFromObject(resourcePath);
                                    if (!string.IsNullOrEmpty(path) && !IsDirectUrl(path))
                                    {
                                        // A path that repeats across elements or slides is copied
                                        // once, because ProcessResourcePath returns early for keys
                                        // already in the mapping.
                                        await ProcessResourcePath(
                                            path,
                                            resourceMapping,
                                            processedHashes,
                                            archiveFolder,
                                            resourceBasePath);
                                    }
                                }

                                // WebVideo的视频URL（也可能是本地路径）
                                if (element.Properties.TryGetValue("sourceUrl", out var sourceUrl))
                                {
                                    var url = ExtractStringFromObject(sourceUrl);
                                    if (!string.IsNullOrEmpty(url) && !IsDirectUrl(url))
                                    {
                                        await ProcessResourcePath(
                                            url,
                                            resourceMapping,
                                            processedHashes,
                                            archiveFolder,
                                            resourceBasePath);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // 更新DTO中的资源路径为归档中的相对路径
            UpdateDtoPaths(dto, resourceMapping);
        }

        /// <summary>
        /// 处理单个资源路径
        /// </summary>
        private async Task ProcessResourcePath(
            string sourcePath,
            Dictionary<string, string> resourceMapping,
            HashSet<string> processedHashes,
            string archiveFolder,
            string resourceBasePath)
        {
            // Empty paths and paths already mapped are skipped. Two different strings naming the
            // same file are separate keys, and the hash check below then collapses them onto one
            // archived copy.
            if (string.IsNullOrEmpty(sourcePath) || resourceMapping.ContainsKey(sourcePath))
                return;


            var originalPath = sourcePath;

            // 解析完整路径
            var isRelative = !Path.IsPathRooted(sourcePath);
            // A relative path without a base path is left as is, so File.Exists resolves it
            // against the process's current directory.
            var fullPath = isRelative && !string.IsNullOrEmpty(resourceBasePath)
                ? Path.Combine(resourceBasePath, sourcePath)
                : sourcePath;

            // 尝试从完整路径推断原始的相对路径
            string targetRelativePath = null;
            // The earlier archive layout is kept only for rooted paths, and only when a resource
            // manager has been set.
            if (!isRelative && _resourceManager != null)
            {
                var tempBase = Path.Combine(Path.GetTempPath(), "CallaViaStudio");
                // The path must lie under the same temp base that LoadAsync extracts to by
                // default.
                if (fullPath.StartsWith(tempBase))
                {
                    // 查找临时文件夹中的 resources 路径
                    var resourcesPattern = $"{Path.DirectorySeparatorChar}resources{Path.DirectorySeparatorChar}";
                    // The search starts after the temp base, so only a resources folder inside the
                    // extracted archive matches. For example,
                    // ".../CallaViaStudio/<guid>/resources/images/a.png" becomes
                    // "resources/images/a.png".
                    var resourcesIndex = fullPath.IndexOf(resourcesPattern, tempBase.Length);
                    // IndexOf returns -1 when no resources segment follows the temp base, and then
                    // targetRelativePath stays null and CopyResourceFile generates a name.
                    if (resourcesIndex > 0)
                    {
                        // 提取相对路径（保持原始结构）
                        var archiveRelativePath = fullPath.Substring(resourcesIndex + 1); // +1 是为了跳过前面的分隔符
                        // 统一使用正斜杠
                        archiveRelativePath = archiveRelativePath.Replace(Path.DirectorySeparatorChar, '/');
                        // This path uses forward slashes, while generated paths use the platform
                        // separator. Both forms are normalized when compared during loading.
                        targetRelativePath = archiveRelativePath;
                    }
                }
            }

            // A missing source file gets no copy and no mapping entry, so the DTO keeps its
            // original path.
            if (!File.Exists(fullPath))
                return;


            // Any exception from hashing or copying is swallowed by the empty catch below. The
            // path then stays unmapped and unchanged in the DTO.
            try
            {
                // 计算文件哈希
                var hash = await ComputeFileHashAsync(fullPath);

                string relativePath;
                // For repeated content, the mapped archive files are rehashed until one matches.
                // For example, if C:\a\logo.png and D:\b\logo2.png are identical, the second maps
                // to the archived copy of the first.
                if (processedHashes.Contains(hash))
                {
                    // 已处理过相同内容的文件，查找已存在的路径
                    string existingRelativePath = null;
                    foreach (var kvp in resourceMapping)
                    {
                        var archivePath = Path.Combine(archiveFolder, kvp.Value);
                        if (File.Exists(archivePath))
                        {
                            // Each repeated file costs one extra hash per already-mapped file
                            // checked before a match is found.
                            var existingHash = await ComputeFileHashAsync(archivePath);
                            if (existingHash == hash)
                            {
                                existingRelativePath = kvp.Value;
                                break;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(existingRelativePath))
                    {
                        relativePath = existingRelativePath;
                    }
                    else
                    {
                        // 哈希冲突但实际不同文件（极少见），重新生成
                        relativePath = await CopyResourceFile(fullPath, archiveFolder, targetRelativePath);
                        processedHashes.Add(hash);
                    }
                }
                else
                {
                    // 新文件，复制到归档
                    relativePath = await CopyResourceFile(fullPath, archiveFolder, targetRelativePath);
                    processedHashes.Add(hash);
                }

                // 记录映射关系
                resourceMapping[originalPath] = relativePath;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 复制资源文件到归档目录
        /// </summary>
        private static async Task<string> CopyResourceFile(string sourcePath, string archiveFolder, string preferredRelativePath = null)
        {
            // 如果提供了首选路径，优先使用
            string relativePath;
            // A preferred path recreates the file at its earlier archive location, for example
            // resources/images/a.png, with no new name generated.
            if (!string.IsNullOrEmpty(preferredRelativePath))
            {
                // 直接使用首选路径（已经包含了 resources/ 前缀）
                relativePath = preferredRelativePath;
            }
            else
            {
                // 生成唯一文件名
                var extension = Path.GetExtension(sourcePath);
                // A GUID name keeps equal file names from different folders apart. The original
                // extension is kept, and it is lowercased to choose the folder, so ".PNG" goes to
                // images and anything unlisted, such as ".webp", goes to misc.
                var uniqueName = $"{Guid.NewGuid()}{extension}";

                // 根据文件类型确定子目录
                var typeDir = extension.ToLowerInvariant() switch
                {
                    ".png" or ".jpg" or ".bmp" or ".gif" or ".jpeg" => "images",
                    ".mp4" or ".mov" or ".avi" => "videos",
                    ".mp3" or ".wav" => "audio",
                    _ => "misc"
                };

                // 归档中的相对路径
                relativePath = Path.Combine("resources", typeDir, uniqueName);
            }

            // 计算完整的目标路径
            var targetPath = Path.Combine(archiveFolder, relativePath);


            // 确保目标目录存在
            var targetDir = Path.GetDirectoryName(targetPath);
            // This creates whatever subfolder the relative path needs, which covers misc, videos,
            // audio and preferred layouts not created in advance.
            if (!string.IsNullOrEmpty(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            // 单纯从临时文件夹复制图片资源
            await Task.Run(() => File.Copy(sourcePath, targetPath, overwrite: true));

            // 返回相对路径
            return relativePath;
        }

        /// <summary>
        /// 更新DTO中的资源路径
        /// </summary>
        private void UpdateDtoPaths(PresentationDto dto, Dictionary<string, string> resourceMapping)
        {
            // The DTO is updated in place. Any path with no mapping entry, such as a missing file,
            // a failed copy or a URL, keeps its value.
            if (dto.Slides == null)
                return;

            foreach (var slide in dto.Slides)
            {
                // 更新背景资源
                if (slide.BackgroundResource != null && !slide.BackgroundResource.IsEmpty)
                {
                    if (resourceMapping.TryGetValue(slide.BackgroundResource.Path, out var newPath))
                    {
                        // 创建新的ResourceReference实例来更新路径
                        slide.BackgroundResource = slide.BackgroundResource with { Path = newPath };
                    }
                }

                // 更新元素资源
                if (slide.Elements != null)
                {
                    foreach (var element in slide.Elements)
                    {
                        // 更新元素资源
                        if (element.Resource != null && !element.Resource.IsEmpty)
                        {
                            if (resourceMapping.TryGetValue(element.Resource.Path, out var newPath))
                            {
                                element.Resource = element.Resource with { Path = newPath };
                            }
                        }

                        // 更新Properties中的资源路径
                        if (element.Properties != null)
                        {
                            // 视频和音频的资源路径
                            if (element.Properties.TryGetValue("resourcePath", out var resourcePath))
                            {
                                var path = ExtractStringFromObject(resourcePath);
                                if (!string.IsNullOrEmpty(path) && resourceMapping.TryGetValue(path, out var newPath))
                                {
                                    // The new value is always a plain string, even when the
                                    // original was a JsonElement.
                                    element.Properties["resourcePath"] = newPath;
                                }
                            }

                            // WebVideo的视频URL（也可能是本地路径）
                            if (element.Properties.TryGetValue("sourceUrl", out var sourceUrl))
                            {
                                var url = ExtractStringFromObject(sourceUrl);
                                if (!string.IsNullOrEmpty(url) && !IsDirectUrl(url) && resourceMapping.TryGetValue(url, out var newPath))
                                {
                                    element.Properties["sourceUrl"] = newPath;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 计算文件的SHA256哈希值
        /// </summary>
        private static async Task<string> ComputeFileHashAsync(string filePath)
        {
            // The hash is computed on a thread-pool thread. The using declarations keep the stream
            // open until that work finishes.
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hashBytes = await Task.Run(() => sha256.ComputeHash(stream));
            // The 32 hash bytes become "AB-CD-…" through BitConverter and then a 64-character
            // lowercase hex string, which makes string equality a content comparison.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }



        /// <summary>
        /// 注册所有资源到资源管理器
        /// </summary>
        private async Task RegisterAllResourcesAsync(PresentationDto dto)
        {
            if (_resourceManager == null)
                return;
        }
    }
}
