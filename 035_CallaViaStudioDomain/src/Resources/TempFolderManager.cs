/*
 * Gives each presentation its own scratch folder under one base directory, created at construction
 * and by default a CallaViaStudio folder in the system temp path. Every method derives the folder
 * from the presentation id through GetTempFolderPath, so a given id maps to the same folder each
 * time. Folders can be created, measured, deleted by id, or deleted in bulk by age. File system
 * work in the async methods runs on the thread pool.
 */
namespace CallaVia.Studio.Domain.Resources;

public class TempFolderManager
{
    private readonly string _baseTempPath;

    public TempFolderManager(string? baseTempPath = null)
    {
        _baseTempPath = baseTempPath ?? Path.Combine(Path.GetTempPath(), "CallaViaStudio");
        Directory.CreateDirectory(_baseTempPath);
    }

    public string BaseTempPath => _baseTempPath;

    /// <summary>
    /// 按项目创建（或获取已存在）的临时文件夹
    /// </summary>
    public async Task<string> GetOrCreateTempFolderAsync(string presentationId)
    {
        var tempFolderPath = GetTempFolderPath(presentationId);

        await Task.Run(() =>
        {
            if (!Directory.Exists(tempFolderPath))
            {
                Directory.CreateDirectory(tempFolderPath);
            }
        }).ConfigureAwait(false);

        return tempFolderPath;
    }

    /// <summary>
    /// 获取临时文件夹路径（不创建）
    /// </summary>
    public string GetTempFolderPath(string presentationId)
    {
        // Characters that Path.GetInvalidFileNameChars reports are dropped, so "a/b" becomes "ab"
        // and distinct ids can share one folder. A blank id, or one with nothing left after
        // filtering, becomes "default".
        var safePresentationId = MakeSafeFileName(presentationId);
        return Path.Combine(_baseTempPath, safePresentationId);
    }

    /// <summary>
    /// 清理临时文件夹
    /// </summary>
    public async Task<bool> CleanupTempFolderAsync(string presentationId)
    {
        var tempFolderPath = GetTempFolderPath(presentationId);

        // A folder that is already gone counts as cleaned. A deletion failure, such as a locked
        // file, returns false instead of throwing.
        if (!Directory.Exists(tempFolderPath))
            return true;

        try
        {
            await Task.Run(() =>
            {
                Directory.Delete(tempFolderPath, true);
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 清理所有临时文件夹（按时间）
    /// </summary>
    public async Task<int> CleanupOldTempFoldersAsync(TimeSpan maxAge)
    {
        return await Task.Run(() =>
        {
            var cleanedCount = 0;
            try
            {
                var tempFolders = Directory.GetDirectories(_baseTempPath);
                // Example: with a maxAge of 7 days, any folder whose directory write time is
                // earlier than seven days before now (UTC) is deleted with all its contents.
                var cutoffTime = DateTime.UtcNow - maxAge;

                foreach (var folder in tempFolders)
                {
                    // Errors on one folder are swallowed so the rest are still tried. The count
                    // covers only folders actually deleted, and a failure to list the base folder
                    // yields 0.
                    try
                    {
                        var directoryInfo = new DirectoryInfo(folder);
                        if (directoryInfo.LastWriteTimeUtc < cutoffTime)
                        {
                            Directory.Delete(folder, true);
                            cleanedCount++;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return cleanedCount;
        });
    }

    /// <summary>
    /// 获取临时文件夹大小
    /// </summary>
    public long GetTempFolderSize(string presentationId)
    {
        var tempFolderPath = GetTempFolderPath(presentationId);
        // -1 means the folder is missing or could not be read, as distinct from 0 for a folder
        // with no files. File sizes in all subfolders are summed.
        if (!Directory.Exists(tempFolderPath))
            return -1;

        try
        {
            var directoryInfo = new DirectoryInfo(tempFolderPath);
            return directoryInfo.GetFiles("*", SearchOption.AllDirectories)
                .Sum(file => file.Length);
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// 确保文件名安全
    /// </summary>
    private static string MakeSafeFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return "default";

        var invalidChars = Path.GetInvalidFileNameChars();
        var safeFileName = new string(fileName
            .Where(c => !invalidChars.Contains(c))
            .ToArray());

        return string.IsNullOrWhiteSpace(safeFileName) ? "default" : safeFileName;
    }
}
