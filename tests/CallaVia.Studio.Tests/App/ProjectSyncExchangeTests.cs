/*
 * Checks the project sync exchange archive: a staging folder holding project.json and
 * resources/logo.png is completed by the archive writer, zipped into a .vlsp and then read back by
 * the validator. The tests cover a round trip, a hand-written schema version one envelope, and
 * refusals for changed resource bytes, a manifest carrying a stream key, a resource index whose
 * resources are not an array, and a web manifest whose zIndex is text. Each test builds its own
 * staging folder and archive under a root folder that is created per test instance and deleted in
 * Dispose.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CallaVia.Studio.Services.ProjectSync;
using CallaVia.Studio.Services.ProjectSync.Exchange;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class ProjectSyncExchangeTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own fresh root folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "projectsync-" + Guid.NewGuid().ToString("N"));

    public ProjectSyncExchangeTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Shared by all tests in the class, so the studio and web manifests built from Project use the
    /// same slide and element ids.
    /// </summary>
    private static readonly string Slide = Guid.NewGuid().ToString("D"), Element = Guid.NewGuid().ToString("D");
    /// <summary>
    /// Returns a new byte array on each access: one slide with one 64 by 64 image element whose
    /// source is resources/logo.png, the file Stage writes.
    /// </summary>
    private static byte[] Project => Encoding.UTF8.GetBytes($$"""{"slides":[{"id":"{{Slide}}","elements":[{"id":"{{Element}}","type":"image","x":0,"y":0,"width":64,"height":64,"rotation":0,"zIndex":0,"isVisible":true,"source":"resources/logo.png"}]}]}""");
    /// <summary>
    /// Eight bytes whose length is asserted in the resource index entry.
    /// </summary>
    private static readonly byte[] Logo = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4];

    [Fact]
    public async Task StagedProjectRoundTripsThroughItsEnvelope()
    {
        string staging = Stage();
        // The writer adds the exchange files to the staging folder; the map gives the logo its
        // media type in the resource index.
        await ProjectSyncExchangeArchiveWriter.WriteAsync(staging, TestContext.Current.CancellationToken, new Dictionary<string, string> { ["resources/logo.png"] = "image/png" });
        string archive = Zip(staging);

        var validated = await ProjectSyncExchangeArchiveValidator.ValidateIfPresentAsync(archive, TestContext.Current.CancellationToken);

        Assert.NotNull(validated);
        Assert.Equal("studio", validated.Envelope.Producer);
        var resource = Assert.Single(validated.ResourceIndex.Resources);
        Assert.Equal(("resources/logo.png", (long)Logo.Length, "image/png"), (resource.Path, resource.Length, resource.MediaType));
        // The envelope and the resource index must carry the same generation.
        Assert.Equal(validated.Envelope.Generation, validated.ResourceIndex.Generation);
    }

    [Fact]
    public async Task VersionOneEnvelopeRoundTrips()
    {
        string staging = Stage();
        // Adds a web manifest beside the studio one, using the same bytes.
        await File.WriteAllBytesAsync(Path.Combine(staging, "presentation.json"), Project, TestContext.Current.CancellationToken);
        await ProjectSyncExchangeArchiveWriter.WriteAsync(staging, TestContext.Current.CancellationToken);
        // The generation is read from the index the writer produced so the hand-made envelope
        // matches it.
        string generation = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(staging, "exchange", "resources.json"))).RootElement.GetProperty("generation").GetString()!;
        // Each manifest reference holds the lowercase hex SHA-256 of that file's staged bytes, so
        // the hashes must be taken after every file is final.
        var envelope = new ProjectSyncSnapshotEnvelopeV1
        {
            SnapshotId = Guid.NewGuid().ToString("D"),
            Generation = generation,
            Producer = "web",
            Manifests = new ProjectSyncManifestSetV1
            {
                Studio = Reference(staging, "project.json"),
                Web = Reference(staging, "presentation.json"),
                Resources = Reference(staging, "exchange/resources.json")
            }
        };
        // Overwrites the envelope the writer produced with this version one envelope from the web
        // producer.
        await File.WriteAllBytesAsync(Path.Combine(staging, "exchange", "snapshot.json"), JsonSerializer.SerializeToUtf8Bytes(envelope), TestContext.Current.CancellationToken);

        var validated = await ProjectSyncExchangeArchiveValidator.ValidateIfPresentAsync(Zip(staging), TestContext.Current.CancellationToken);

        Assert.NotNull(validated);
        Assert.Equal((1, envelope.SnapshotId, "web"), (validated.Envelope.SchemaVersion, validated.Envelope.SnapshotId, validated.Envelope.Producer));
    }

    [Fact]
    public async Task ChangedResourceBytesAreDetected()
    {
        string staging = Stage();
        await ProjectSyncExchangeArchiveWriter.WriteAsync(staging, TestContext.Current.CancellationToken);
        var before = Fingerprint(Path.Combine(staging, "resources", "logo.png"));
        // Copies the resource and flips every bit of its last byte, after the writer has recorded
        // the original digest.
        byte[] changed = [.. Logo];
        changed[^1] ^= 0xFF;
        await File.WriteAllBytesAsync(Path.Combine(staging, "resources", "logo.png"), changed, TestContext.Current.CancellationToken);

        // Confirms the file really changed before checking that validation reports a digest
        // mismatch.
        Assert.NotEqual(before, Fingerprint(Path.Combine(staging, "resources", "logo.png")));
        var error = await Assert.ThrowsAsync<ProjectSyncArchiveValidationException>(() =>
            ProjectSyncExchangeArchiveValidator.ValidateIfPresentAsync(Zip(staging), TestContext.Current.CancellationToken));
        Assert.Equal(ProjectSyncArchiveErrorCode.DigestMismatch, error.Code);
    }

    [Fact]
    public async Task ManifestCarryingACredentialIsRefused()
    {
        // A studio manifest with a streamKey field at its root and one empty slide.
        string staging = Stage(Encoding.UTF8.GetBytes($$"""{"streamKey":"live_123","slides":[{"id":"{{Slide}}","elements":[]}]}"""));
        await ProjectSyncExchangeArchiveWriter.WriteAsync(staging, TestContext.Current.CancellationToken);

        var error = await Assert.ThrowsAsync<ProjectSyncArchiveValidationException>(() =>
            ProjectSyncExchangeArchiveValidator.ValidateIfPresentAsync(Zip(staging), TestContext.Current.CancellationToken));
        Assert.Equal(ProjectSyncArchiveErrorCode.SecretPolicyViolation, error.Code);
    }

    [Fact]
    public async Task ResourceIndexWithoutAnArrayIsAnInvalidArchive()
    {
        string staging = Stage();
        await ProjectSyncExchangeArchiveWriter.WriteAsync(staging, TestContext.Current.CancellationToken);
        string index = Path.Combine(staging, "exchange", "resources.json");
        string generation = JsonDocument.Parse(File.ReadAllBytes(index)).RootElement.GetProperty("generation").GetString()!;
        // Keeps the real generation so that only the shape of resources, an object instead of an
        // array, is wrong.
        await File.WriteAllTextAsync(index, "{\"schemaVersion\":1,\"generation\":\"" + generation + "\",\"resources\":{}}", TestContext.Current.CancellationToken);

        var error = await Assert.ThrowsAsync<ProjectSyncArchiveValidationException>(() =>
            ProjectSyncExchangeArchiveValidator.ValidateIfPresentAsync(Zip(staging), TestContext.Current.CancellationToken));
        Assert.Equal(ProjectSyncArchiveErrorCode.InvalidArchive, error.Code);
    }

    [Fact]
    public void WebManifestWithATextZIndexHasNoParity()
    {
        // The web manifest differs from the studio one only by giving zIndex as a string; the two
        // are compared directly without any archive.
        byte[] web = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Project).Replace("\"zIndex\":0", "\"zIndex\":\"0\""));

        var error = Assert.Throws<ProjectSyncArchiveValidationException>(() =>
            ProjectSyncExchangeArchiveValidator.ValidateStableIdentities(Project, web));
        Assert.Equal(ProjectSyncArchiveErrorCode.InvalidManifest, error.Code);
    }

    /// <summary>
    /// Creates a new staging folder under the root with project.json, by default the Project bytes,
    /// and resources/logo.png.
    /// </summary>
    private string Stage(byte[]? project = null)
    {
        string staging = Path.Combine(_root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(staging, "resources"));
        File.WriteAllBytes(Path.Combine(staging, "project.json"), project ?? Project);
        File.WriteAllBytes(Path.Combine(staging, "resources", "logo.png"), Logo);
        return staging;
    }

    /// <summary>
    /// CreateFromDirectory leaves out the base folder by default, so project.json, resources and
    /// exchange sit at the archive root.
    /// </summary>
    private string Zip(string staging)
    {
        string archive = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".vlsp");
        ZipFile.CreateFromDirectory(staging, archive);
        return archive;
    }

    private static ProjectSyncManifestReference Reference(string staging, string path) => new()
    {
        Path = path,
        Sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(staging, path))))
    };

    /// <summary>
    /// Records a file's lowercase hex SHA-256 and its length together.
    /// </summary>
    private static ProjectSyncFileFingerprint Fingerprint(string path) =>
        new(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))), new FileInfo(path).Length);
}
