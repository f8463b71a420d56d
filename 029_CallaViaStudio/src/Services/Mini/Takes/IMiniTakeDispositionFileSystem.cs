/*
 * Declares the file system calls used for take disposition: existence, attributes, length, write
 * time in UTC ticks, text reads and writes, file listing, moves without overwrite, and deletes.
 */
namespace CallaVia.Studio.Services.Mini.Takes;

internal interface IMiniTakeDispositionFileSystem
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    void CreateDirectory(string path);
    FileAttributes GetAttributes(string path);
    long GetLength(string path);
    long GetLastWriteUtcTicks(string path);
    string ReadAllText(string path);
    string[] GetFiles(string path, string searchPattern);
    void WriteNewText(string path, string content);
    void ReplaceText(string path, string content);
    void MoveNoOverwrite(string source, string destination);
    void DeleteFile(string path);
}
