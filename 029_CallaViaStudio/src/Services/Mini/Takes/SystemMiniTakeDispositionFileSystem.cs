/*
 * Implements the take-disposition file-system interface directly over System.IO, mostly as
 * one-line passthroughs. Writes go through a write-through stream flushed to storage, encoded as
 * UTF-8 without a BOM. ReplaceText writes a hidden temporary sibling file and then moves it over
 * the target.
 */
using FileAttributes = System.IO.FileAttributes;
using File = System.IO.File;
using Directory = System.IO.Directory;
using Encoding = System.Text.Encoding;
using UTF8Encoding = System.Text.UTF8Encoding;
using FileStream = System.IO.FileStream;
using FileInfo = System.IO.FileInfo;
using FileMode = System.IO.FileMode;
using FileAccess = System.IO.FileAccess;
using FileShare = System.IO.FileShare;
using FileOptions = System.IO.FileOptions;
using SearchOption = System.IO.SearchOption;
using Path = System.IO.Path;
using InvalidOperationException = System.InvalidOperationException;
using Guid = System.Guid;

namespace CallaVia.Studio.Services.Mini.Takes;

internal sealed class SystemMiniTakeDispositionFileSystem : IMiniTakeDispositionFileSystem
{
    internal static SystemMiniTakeDispositionFileSystem Instance { get; } = new();

    private SystemMiniTakeDispositionFileSystem()
    {
    }

    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public FileAttributes GetAttributes(string path) => File.GetAttributes(path);

    /// <summary>
    /// FileInfo.Length throws FileNotFoundException when the path does not exist.
    /// </summary>
    public long GetLength(string path) => new FileInfo(path).Length;

    public long GetLastWriteUtcTicks(string path) =>
        File.GetLastWriteTimeUtc(path).Ticks;

    public string ReadAllText(string path) => File.ReadAllText(path, Encoding.UTF8);

    /// <summary>
    /// Only the given directory is searched, not its subdirectories.
    /// </summary>
    public string[] GetFiles(string path, string searchPattern) =>
        Directory.GetFiles(path, searchPattern, SearchOption.TopDirectoryOnly);

    /// <summary>
    /// CreateNew makes this throw an IOException if the path already exists.
    /// </summary>
    public void WriteNewText(string path, string content) =>
        WriteDurable(path, content, FileMode.CreateNew);

    /// <summary>
    /// The content is written completely to a file named like ".&lt;name&gt;.&lt;32 hex
    /// digits&gt;.tmp" in the same directory, then moved over the target. Readers therefore see the
    /// old or the new content but not a partial write. The finally block removes the temporary file
    /// whenever the move did not consume it.
    /// </summary>
    public void ReplaceText(string path, string content)
    {
        string directory = Path.GetDirectoryName(path) ??
            throw new InvalidOperationException(
                "Disposition journal path has no directory.");
        string temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            WriteDurable(temporaryPath, content, FileMode.CreateNew);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Throws an IOException if the destination exists.
    /// </summary>
    public void MoveNoOverwrite(string source, string destination) =>
        File.Move(source, destination, overwrite: false);

    public void DeleteFile(string path) => File.Delete(path);

    private static void WriteDurable(string path, string content, FileMode mode)
    {
        // UTF8Encoding(false) omits the BOM, so the file bytes are exactly the encoded content.
        byte[] bytes = new UTF8Encoding(false).GetBytes(content);
        using var stream = new FileStream(
            path,
            mode,
            FileAccess.Write,
            FileShare.None,
            4096,
            FileOptions.WriteThrough);
        stream.Write(bytes);
        // Asks the OS to commit the bytes to storage before returning, so a following move
        // publishes content that has already reached storage.
        stream.Flush(flushToDisk: true);
    }
}
