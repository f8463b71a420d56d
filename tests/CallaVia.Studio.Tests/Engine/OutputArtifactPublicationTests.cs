/*
 * Checks RetainedOutputArtifact, which keeps written data under no final name until Publish and
 * never replaces a file that already exists. Publish can be repeated; Rollback after Publish
 * throws; an artifact disposed or rolled back without publishing leaves nothing behind; and
 * remote, URI and symlinked targets are refused before any file is made. It also checks that
 * DiagnosticLogDirectory reads through a directory it holds open and refuses links and paths
 * outside that directory.
 */
using System.Text;
using CallaVia.Studio.Engine.Output;
using Xunit;

namespace CallaVia.Studio.Tests.Engine;

public sealed class OutputArtifactPublicationTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("callavia-artifact-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void RecordingArtifactHasNoNameUntilPublishedWithItsData()
    {
        var finalPath = Path.Combine(_directory, "take.mkv");
        using (var artifact = RetainedOutputArtifact.CreateNew(finalPath))
        {
            artifact.Stream.Write("frames"u8);
            // On Linux, staging uses an anonymous inode, so no staging path or folder entry exists
            // before Publish.
            if (OperatingSystem.IsLinux())
            {
                // O_TMPFILE: the staging inode is anonymous, so the folder shows nothing.
                Assert.Null(artifact.StagingPath);
                Assert.Empty(Directory.GetFileSystemEntries(_directory));
            }
            // A second Publish is accepted without error. Once published, Rollback throws
            // InvalidOperationException.
            artifact.Publish();
            artifact.Publish();
            Assert.Throws<InvalidOperationException>(() => artifact.Rollback());
        }

        Assert.Equal("frames", File.ReadAllText(finalPath));
        // Only the final file remains; no staging file is left beside it.
        Assert.Equal([finalPath], Directory.GetFileSystemEntries(_directory));
    }

    [Fact]
    public void PublicationNeverReplacesAnExistingFile()
    {
        var finalPath = Path.Combine(_directory, "take.mkv");
        File.WriteAllText(finalPath, "earlier take");
        using (var artifact = RetainedOutputArtifact.CreateNew(finalPath))
        {
            artifact.Stream.Write(Encoding.UTF8.GetBytes("new take"));
            // Publish throws IOException rather than overwrite. The earlier content stays, and
            // disposal removes the staged data.
            Assert.Throws<IOException>(() => artifact.Publish());
        }

        Assert.Equal("earlier take", File.ReadAllText(finalPath));
        Assert.Equal([finalPath], Directory.GetFileSystemEntries(_directory));
    }

    [Fact]
    public void AnArtifactDisposedOrRolledBackLeavesNothingBehind()
    {
        var kept = Path.Combine(_directory, "a.wav");
        // Disposed without Publish, so its staged data must vanish, as with the other staging
        // pattern.
        using (var artifact = RetainedOutputArtifact.CreateNew(kept, RetainedOutputArtifactStagingPattern.ProgramAudioWave))
            artifact.Stream.Write("pcm"u8);

        var rolledBack = RetainedOutputArtifact.CreateNew(Path.Combine(_directory, "b.mkv"));
        // After Rollback, Publish throws InvalidOperationException. After Dispose, it throws
        // ObjectDisposedException instead.
        rolledBack.Rollback();
        Assert.Throws<InvalidOperationException>(() => rolledBack.Publish());
        rolledBack.Dispose();
        Assert.Throws<ObjectDisposedException>(() => rolledBack.Publish());

        Assert.Empty(Directory.GetFileSystemEntries(_directory));
    }

    [Fact]
    public void TargetsOutsideALocalPlainFolderAreRefusedBeforeAnyFileExists()
    {
        // A network-share path and a file URI are both refused with NotSupportedException.
        Assert.Throws<NotSupportedException>(() => RetainedOutputArtifact.CreateNew("//server/share/take.mkv"));
        Assert.Throws<NotSupportedException>(() => RetainedOutputArtifact.CreateNew("file:///tmp/take.mkv"));

        var real = Directory.CreateDirectory(Path.Combine(_directory, "real")).FullName;
        var link = Path.Combine(_directory, "link");
        // A target reached through a symlinked folder is refused, and nothing is created in the
        // folder the link points to.
        Directory.CreateSymbolicLink(link, real);
        Assert.Throws<NotSupportedException>(() => RetainedOutputArtifact.CreateNew(Path.Combine(link, "take.mkv")));
        Assert.Empty(Directory.GetFileSystemEntries(real));
    }
}

public sealed class OutputDirectoryAuthorityTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("callavia-authority-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void AHeldDirectoryIsReadThroughItsHandleAndLinksOrOtherFoldersAreRefused()
    {
        // link.log points to a file outside the held folder, so following it would escape the
        // directory.
        var logs = Directory.CreateDirectory(Path.Combine(_root, "logs")).FullName;
        File.WriteAllText(Path.Combine(logs, "run.log"), "held");
        File.WriteAllText(Path.Combine(_root, "secret.txt"), "outside");
        File.CreateSymbolicLink(Path.Combine(logs, "link.log"), Path.Combine(_root, "secret.txt"));
        using var directory = new CallaVia.Studio.Engine.Diagnostics.DiagnosticLogDirectory(logs);

        // The folder is swapped after acquisition; reads still resolve in the held one.
        Directory.Move(logs, Path.Combine(_root, "moved"));
        Directory.CreateDirectory(logs);
        File.WriteAllText(Path.Combine(logs, "run.log"), "swapped");
        using (var reader = new StreamReader(directory.OpenRead("run.log")))
            Assert.Equal("held", reader.ReadToEnd());

        // Opening the symlink fails with an IOException, and a name with ../ throws
        // ArgumentException before any file is opened.
        Assert.ThrowsAny<IOException>(() => directory.OpenRead("link.log"));
        Assert.Throws<ArgumentException>(() => directory.OpenRead("../secret.txt"));
        // A folder that does not exist is refused when the object is constructed.
        Assert.Throws<DirectoryNotFoundException>(() => new CallaVia.Studio.Engine.Diagnostics.DiagnosticLogDirectory(Path.Combine(_root, "none")));
    }
}
