/*
 * Round-trips a scenario document through its archive file format and checks the format's
 * integrity validation. CreateAsync captures a small text resource into a workspace under the
 * test's temp root. It builds a document that lists that resource both as a resource and as an
 * attachment. One test saves through one MiniScenarioStore and reopens through a second store with
 * its own directories. The other writes the archive directly and rewrites it with resource bytes
 * altered. It expects the untrusted validator to reject that copy but accept the original. Each
 * test deletes its temp root in finally.
 */
using System.IO.Compression;
using System.Text;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios.VlScenario;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class MiniScenarioFileTests
{
    private static async Task<(ScenarioDocument Document, MiniScenarioResourceWorkspace Workspace)> CreateAsync(string root)
    {
        // The capture workspace sits under the test root, so the final directory delete also
        // removes it.
        var workspace = MiniScenarioResourceWorkspace.Create(Path.Combine(root, "capture"));
        await using var source = new MemoryStream(Encoding.UTF8.GetBytes("Lesson notes: photosynthesis."));
        var resource = await workspace.CaptureAsync(source, "notes.txt", "text/plain", TestContext.Current.CancellationToken);
        // The same resource id is also listed as an attachment, so the round trip checks both
        // lists.
        var document = new ScenarioDocument(Guid.NewGuid(), "Biology", "Intro\nLeaves turn light into sugar.",
            [resource], [resource.Id]);
        return (document, workspace);
    }

    [Fact]
    public async Task AScenarioSavedAsVlssOpensBackWithItsTextAndAttachment()
    {
        var root = Directory.CreateTempSubdirectory("callavia-vlss-").FullName;
        try
        {
            var target = Path.Combine(root, "lesson.vlss");
            var (document, workspace) = await CreateAsync(root);
            // Each store gets separate working and autosave directories, so the reopened store
            // cannot draw anything from the first store's state.
            await using (var store = new MiniScenarioStore(Path.Combine(root, "a"),
                new MiniScenarioAutosaveOptions(Path.Combine(root, "autosave-a")), _ => { }))
            {
                // The document is committed as the store's candidate, and its acceptance is
                // checked before saving.
                Assert.True(store.CommitCandidate(document, workspace, null).IsAccepted);
                await store.SaveAsync(target, MiniScenarioSaveMode.CreateNew, TestContext.Current.CancellationToken);
            }

            await using var reopened = new MiniScenarioStore(Path.Combine(root, "b"),
                new MiniScenarioAutosaveOptions(Path.Combine(root, "autosave-b")), _ => { });
            // The file is opened as untrusted input, and acceptance is checked before
            // CurrentDocument is read.
            Assert.True((await reopened.OpenUntrustedAsync(target, TestContext.Current.CancellationToken)).IsAccepted);
            var loaded = reopened.CurrentDocument!;
            Assert.Equal(document.ScenarioId, loaded.ScenarioId);
            Assert.Equal(document.Name, loaded.Name);
            Assert.Equal(document.Text, loaded.Text);
            Assert.Equal(document.Resources, loaded.Resources);
            Assert.Equal(document.AttachmentResourceIds, loaded.AttachmentResourceIds);
            // After opening, the opened file becomes the store's primary target.
            Assert.Equal(target, reopened.PrimaryTarget);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task AResourceChangedInsideTheArchiveFailsItsIntegrityCheck()
    {
        var root = Directory.CreateTempSubdirectory("callavia-vlss-").FullName;
        try
        {
            var (document, workspace) = await CreateAsync(root);
            using var written = new MemoryStream();
            // The writer reads resources through a read lease, which is released before the
            // workspace is disposed.
            using (var lease = workspace.AcquireReadLease())
                await VlScenarioWriter.WriteAsync(written, document, lease, TestContext.Current.CancellationToken);
            await workspace.DisposeAsync();

            // Same layout and lengths, one byte of the resource changed.
            using var tampered = new MemoryStream();
            // Copies every entry uncompressed with the same names, lengths and timestamps, so the
            // resource content is the only intended difference the validator can see.
            using (var source = new ZipArchive(new MemoryStream(written.ToArray()), ZipArchiveMode.Read))
            using (var target = new ZipArchive(tampered, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var entry in source.Entries)
                {
                    using var input = entry.Open();
                    var bytes = new byte[entry.Length];
                    input.ReadExactly(bytes);
                    // Flipping one bit in the first byte of each resource entry leaves its length
                    // unchanged.
                    if (entry.FullName.StartsWith("resources/", StringComparison.Ordinal)) bytes[0] ^= 0x20;
                    var copy = target.CreateEntry(entry.FullName, CompressionLevel.NoCompression);
                    copy.LastWriteTime = entry.LastWriteTime;
                    copy.ExternalAttributes = 0;
                    using var output = copy.Open();
                    output.Write(bytes);
                }
            }
            // The archive writes leave the stream at its end, so it is rewound before validation.
            tampered.Position = 0;

            var failure = await Assert.ThrowsAsync<VlScenarioContractException>(
                () => VlScenarioContractValidator.ValidateUntrustedAsync(tampered, TestContext.Current.CancellationToken));
            // The rejection must carry the integrity mismatch code, not some other contract error.
            Assert.Equal(VlScenarioContractErrorCode.IntegrityMismatch, failure.Code);

            // The unaltered original, rewound, still validates and yields the same text, so the
            // rejection above comes from the altered bytes alone.
            written.Position = 0;
            var valid = await VlScenarioContractValidator.ValidateUntrustedAsync(written, TestContext.Current.CancellationToken);
            Assert.Equal(document.Text, valid.Text);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
