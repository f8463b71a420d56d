namespace CallaVia.Studio.Engine.Tts;

/// <summary>Copies a data folder to its new location, file by file, leaving files already there untouched.</summary>
internal static class DataDirectoryMigration
{
    public static void CopyIfMissing(string sourceDirectory, string destinationDirectory)
    {
        foreach (var source in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(destinationDirectory, Path.GetRelativePath(sourceDirectory, source));
            if (File.Exists(destination)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination);
        }
    }
}
