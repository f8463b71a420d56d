/*
 * Checks a zip archive on disk that carries Project Sync exchange metadata, and returns its
 * checked snapshot envelope and resource index, or null when neither exchange entry is present.
 * The public entry point opens the file and looks for the two exchange entries. ValidateCoreAsync
 * then screens every entry's path, size and kind, reads the envelope's schema version, and runs
 * the checks for version 1 or version 2. Each version checks the envelope fields, checks that the
 * resource index matches the archive inventory, checks stable identities in the project JSON and
 * SHA-256 digests, and passes the manifests to the secret policy. Failures are raised as
 * ProjectSyncArchiveValidationException with an error code, and the listed read and parse
 * exceptions are wrapped as InvalidArchive; the only state kept between calls is the read-only
 * serializer options.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Services;

namespace CallaVia.Studio.Services.ProjectSync.Exchange;

/// <summary>
/// Validates the transport layer of Project Sync exchange archives.
/// Legacy archives without a Project Sync exchange remain outside its policy.
/// </summary>
public static class ProjectSyncExchangeArchiveValidator
{
    /// <summary>
    /// A 200 MiB cap (209,715,200 bytes) that is used in three places: the archive file length once
    /// exchange entries are found, each entry's declared uncompressed length together with their
    /// running total, and each indexed resource's declared length.
    /// </summary>
    private const long MaximumSnapshotBytes = 200L * 1024L * 1024L;
    private const int MaximumEntryCount = 10_000;
    /// <summary>
    /// 64 MiB cap for each JSON entry that ReadJsonEntryAsync loads fully into memory; it is below
    /// the snapshot cap, so a resource may be larger than any JSON entry is allowed to be.
    /// </summary>
    private const long MaximumJsonEntryBytes = 64L * 1024L * 1024L;
    /// <summary>
    /// Counts the '/'-separated segments, file name included; "resources/a/b.png" has 3.
    /// </summary>
    private const int MaximumPathDepth = 16;
    /// <summary>
    /// An entry's declared uncompressed length may be at most this many times its compressed
    /// length; a compressed length of 1,000 allows up to 200,000 bytes, and 200,001 is rejected.
    /// </summary>
    private const long MaximumCompressionRatio = 200L;
    /// <summary>
    /// Built once and shared by every typed deserialization of the envelope and the resource index.
    /// </summary>
    private static readonly JsonSerializerOptions StrictJsonOptions = CreateStrictJsonOptions();

    /// <summary>
    /// The archive counts as Project Sync if either exchange entry exists; only then do the
    /// stricter size limit, the completeness check and ValidateCoreAsync apply. A missing file
    /// raises FileNotFoundException, which is outside the try block and is not wrapped.
    /// </summary>
    public static async Task<ProjectSyncValidatedExchangeArchive?> ValidateIfPresentAsync(
        string archivePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        cancellationToken.ThrowIfCancellationRequested();

        var file = new FileInfo(archivePath);
        if (!file.Exists)
            throw new FileNotFoundException("Project archive was not found.", archivePath);
        // This general local limit applies to every archive, including those that later return
        // null, and it is checked before the zip is opened.
        if (file.Length > ProjectArchiveLimits.Local.MaximumBytes)
            throw CreateException(ProjectSyncArchiveErrorCode.OperationalLimitExceeded, "Project archive exceeds the maximum local size.");

        try
        {
            // FileShare.Read lets other readers open the file during validation but blocks
            // writers; useAsync backs the asynchronous entry reads made later.
            await using var stream = new FileStream(
                archivePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 128 * 1024,
                useAsync: true);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
            // Both lookups are exact-name lookups, and finding either name is enough to put the
            // archive under the exchange policy.
            bool hasSnapshot = archive.GetEntry("exchange/snapshot.json") is not null;
            bool hasIndex = archive.GetEntry("exchange/resources.json") is not null;
            if (!hasSnapshot && !hasIndex)
                return null; // Fully backward-compatible: legacy archives stay outside the policy.
            // The 200 MiB file cap comes only after detection, so a large archive without exchange
            // entries still returns null if it is within the local limit.
            if (file.Length > MaximumSnapshotBytes)
                throw CreateException(ProjectSyncArchiveErrorCode.OperationalLimitExceeded, "Project Sync archive exceeds the maximum snapshot size.");
            // Exactly one of the two exchange entries is present here, which is reported as
            // MissingEntry rather than treated as a legacy archive.
            if (!hasSnapshot || !hasIndex)
                throw CreateException(ProjectSyncArchiveErrorCode.MissingEntry, "Project Sync exchange metadata is incomplete.");

            // Awaited inside the try so that failures from the deeper checks go through the catch
            // clauses below.
            return await ValidateCoreAsync(archive, cancellationToken).ConfigureAwait(false);
        }
        catch (ProjectSyncArchiveValidationException)
        {
            // Coded failures pass through unchanged, so their specific error code is not replaced
            // by InvalidArchive.
            throw;
        }
        catch (Exception caught) when (
            caught is InvalidDataException or IOException or JsonException or NotSupportedException or OverflowException)
        {
            // Covers zip reader and parser failures: EndOfStreamException from ReadJsonEntryAsync
            // is an IOException, JsonException comes from strict parsing and ordering checks, and
            // OverflowException comes from the checked size sum. Other kinds, such as
            // cancellation, propagate unchanged.
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidArchive, "Project Sync archive is invalid.", caught);
        }
    }

    /// <summary>
    /// The whole archive index is checked before any entry content is decompressed, so path, type,
    /// ratio and size rules reject an archive before its data is read. The two exchange JSON
    /// entries are read once, and their bytes are reused by the version-specific checks.
    /// </summary>
    private static async Task<ProjectSyncValidatedExchangeArchive> ValidateCoreAsync(
        ZipArchive archive,
        CancellationToken cancellationToken)
    {
        var entries = ValidateArchiveIndex(archive);
        ZipArchiveEntry snapshotEntry = RequireEntry(entries, "exchange/snapshot.json");
        ZipArchiveEntry resourceIndexEntry = RequireEntry(entries, "exchange/resources.json");
        byte[] envelopeBytes = await ReadJsonEntryAsync(snapshotEntry, cancellationToken).ConfigureAwait(false);
        byte[] resourceIndexBytes = await ReadJsonEntryAsync(resourceIndexEntry, cancellationToken).ConfigureAwait(false);

        // Only the schemaVersion member is read at first, because version 1 and version 2
        // envelopes have different manifest members and need different typed models.
        int schemaVersion = ReadEnvelopeSchemaVersion(envelopeBytes);
        // Anything other than 1 or 2 is rejected here, so the switch's default arm cannot be
        // reached.
        if (schemaVersion is not 1 and not 2)
            throw CreateException(ProjectSyncArchiveErrorCode.UnsupportedVersion, "Exchange schema version is unsupported.");

        // Both versions share one resource index shape, so it is deserialized once before the
        // version is dispatched.
        var resourceIndex = DeserializeResourceIndex(resourceIndexBytes);
        return schemaVersion switch
        {
            1 => await ValidateVersionOneAsync(
                entries,
                envelopeBytes,
                resourceIndexEntry,
                resourceIndex,
                cancellationToken).ConfigureAwait(false),
            2 => await ValidateVersionTwoAsync(
                entries,
                envelopeBytes,
                resourceIndexEntry,
                resourceIndex,
                cancellationToken).ConfigureAwait(false),
            _ => throw new UnreachableException(),
        };
    }

    /// <summary>
    /// Version 1 needs two manifests, project.json and presentation.json. Structural and identity
    /// checks run on bytes already in memory; the digest checks come after them, and the secret
    /// policy runs last.
    /// </summary>
    private static async Task<ProjectSyncValidatedExchangeArchive> ValidateVersionOneAsync(
        IReadOnlyDictionary<string, ZipArchiveEntry> entries,
        byte[] envelopeBytes,
        ZipArchiveEntry resourceIndexEntry,
        ProjectSyncResourceIndex resourceIndex,
        CancellationToken cancellationToken)
    {
        ZipArchiveEntry studioEntry = RequireEntry(entries, "project.json");
        ZipArchiveEntry webEntry = RequireEntry(entries, "presentation.json");
        byte[] studioBytes = await ReadJsonEntryAsync(studioEntry, cancellationToken).ConfigureAwait(false);
        byte[] webBytes = await ReadJsonEntryAsync(webEntry, cancellationToken).ConfigureAwait(false);
        var envelope = DeserializeEnvelopeV1(envelopeBytes);
        ValidateEnvelopeV1(envelope);
        ValidateResourceIndex(envelope.Generation, resourceIndex, entries);
        // Both manifests must be internally unique and must describe the same slides, elements and
        // pinned elements before any hashing is done.
        ValidateStableIdentities(studioBytes, webBytes);
        // Each digest check reopens its entry and hashes the decompressed stream, so each manifest
        // is decompressed twice: once when read and once when hashed.
        await ValidateDigestAsync(studioEntry, envelope.Manifests.Studio, cancellationToken).ConfigureAwait(false);
        await ValidateDigestAsync(webEntry, envelope.Manifests.Web, cancellationToken).ConfigureAwait(false);
        await ValidateDigestAsync(resourceIndexEntry, envelope.Manifests.Resources, cancellationToken).ConfigureAwait(false);
        await ValidateResourceDigestsAsync(entries, resourceIndex, cancellationToken).ConfigureAwait(false);
        (IReadOnlySet<string> resourcePaths, IReadOnlyDictionary<string, string> resourceDigests) policy
            = CreateResourcePolicyMaps(resourceIndex);
        // The policy receives the label "studio/project.json" rather than the archive path
        // "project.json", together with the resource path and digest maps.
        ProjectSyncSecretPolicyV1.ValidateManifest(
            studioBytes,
            "studio/project.json",
            policy.resourcePaths,
            policy.resourceDigests);
        ProjectSyncSecretPolicyV1.ValidateManifest(
            webBytes,
            "web/presentation.json",
            policy.resourcePaths,
            policy.resourceDigests);
        // NormalizeEnvelope keeps the studio and resources references; the web reference is
        // checked above but not carried into the result.
        return new ProjectSyncValidatedExchangeArchive(
            NormalizeEnvelope(envelope),
            resourceIndex);
    }

    /// <summary>
    /// Version 2 has a single project manifest, and presentation.json is forbidden. Otherwise the
    /// steps follow the version 1 order.
    /// </summary>
    private static async Task<ProjectSyncValidatedExchangeArchive> ValidateVersionTwoAsync(
        IReadOnlyDictionary<string, ZipArchiveEntry> entries,
        byte[] envelopeBytes,
        ZipArchiveEntry resourceIndexEntry,
        ProjectSyncResourceIndex resourceIndex,
        CancellationToken cancellationToken)
    {
        // IsExpectedEntry accepts presentation.json for both versions, so version 2 has to reject
        // it explicitly here.
        if (entries.ContainsKey("presentation.json"))
            throw CreateException(
                ProjectSyncArchiveErrorCode.InvalidManifest,
                "Project Sync v2 must not contain presentation.json.");

        ZipArchiveEntry projectEntry = RequireEntry(entries, "project.json");
        byte[] projectBytes = await ReadJsonEntryAsync(projectEntry, cancellationToken).ConfigureAwait(false);
        var envelope = DeserializeEnvelopeV2(envelopeBytes);
        ValidateEnvelopeV2(envelope);
        ValidateResourceIndex(envelope.Generation, resourceIndex, entries);
        // With only one projection there is no parity to compare; only uniqueness inside the
        // document is checked.
        ValidateCanonicalIdentities(projectBytes);
        await ValidateDigestAsync(projectEntry, envelope.Manifests.Project, cancellationToken).ConfigureAwait(false);
        await ValidateDigestAsync(resourceIndexEntry, envelope.Manifests.Resources, cancellationToken).ConfigureAwait(false);
        await ValidateResourceDigestsAsync(entries, resourceIndex, cancellationToken).ConfigureAwait(false);
        (IReadOnlySet<string> resourcePaths, IReadOnlyDictionary<string, string> resourceDigests) policy
            = CreateResourcePolicyMaps(resourceIndex);
        ProjectSyncSecretPolicyV1.ValidateManifest(
            projectBytes,
            "studio/project.json",
            policy.resourcePaths,
            policy.resourceDigests);
        return new ProjectSyncValidatedExchangeArchive(
            NormalizeEnvelope(envelope),
            resourceIndex);
    }

    /// <summary>
    /// For each indexed resource, the declared index length must equal the entry's declared
    /// uncompressed length before any hashing. The digest is then checked through a reference built
    /// from the resource's own path, so the path comparison in ValidateDigestAsync matches and only
    /// the hash can fail.
    /// </summary>
    private static async Task ValidateResourceDigestsAsync(
        IReadOnlyDictionary<string, ZipArchiveEntry> entries,
        ProjectSyncResourceIndex resourceIndex,
        CancellationToken cancellationToken)
    {
        foreach (ProjectSyncResourceEntry resource in resourceIndex.Resources)
        {
            // ValidateResourceIndex has already shown that the index paths equal the archive's
            // resources/ entries, so this lookup finds each path.
            ZipArchiveEntry resourceEntry = RequireEntry(entries, resource.Path);
            if (resourceEntry.Length != resource.Length)
                throw CreateException(ProjectSyncArchiveErrorCode.ResourceIndexMismatch, "Indexed resource length does not match the archive entry.");
            await ValidateDigestAsync(resourceEntry, new ProjectSyncManifestReference {
                Path = resource.Path,
                Sha256 = resource.Sha256,
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// ToDictionary would throw on a repeated path; ValidateResourceIndex runs earlier in both
    /// versions and rejects repeats, so each map holds one item per resource.
    /// </summary>
    private static (IReadOnlySet<string> resourcePaths, IReadOnlyDictionary<string, string> resourceDigests)
        CreateResourcePolicyMaps(ProjectSyncResourceIndex resourceIndex)
        => (
            resourceIndex.Resources.Select(static resource => resource.Path).ToHashSet(StringComparer.Ordinal),
            resourceIndex.Resources.ToDictionary(resource => resource.Path, resource => resource.Sha256, StringComparer.Ordinal));

    /// <summary>
    /// Parses both version 1 manifests strictly and checks each one on its own first. It then
    /// checks logical parity, the same ordered slide ids, the same element set per slide, and the
    /// same pinned set.
    /// </summary>
    internal static void ValidateStableIdentities(byte[] studioManifest, byte[] webManifest)
    {
        using var studioDocument = ParseStrictJson(studioManifest);
        using var webDocument = ParseStrictJson(webManifest);
        // Each projection must also be internally unambiguous; a valid
        // parity pair must never mask duplicate identities in one document.
        ValidateCanonicalIdentities(studioDocument.RootElement, "studio");
        ValidateCanonicalIdentities(webDocument.RootElement, "web");
        // The parity rules belong to ProjectSyncLegacyV1Parity; only its boolean result is used
        // here.
        if (!ProjectSyncLegacyV1Parity.HasLogicalParity(
                studioDocument.RootElement,
                webDocument.RootElement))
        {
            throw CreateException(
                ProjectSyncArchiveErrorCode.InvalidManifest,
                "Studio and Web manifests do not have logical v1 parity.");
        }

        (IReadOnlyList<string> SlideIds, IReadOnlyDictionary<string, HashSet<string>> Elements) studio =
            CollectSlideElements(studioDocument.RootElement, "studio");
        (IReadOnlyList<string> SlideIds, IReadOnlyDictionary<string, HashSet<string>> Elements) web =
            CollectSlideElements(webDocument.RootElement, "web");
        // Slide order matters: ["s1","s2"] against ["s2","s1"] fails even though both hold the
        // same ids.
        if (!studio.SlideIds.SequenceEqual(web.SlideIds, StringComparer.Ordinal))
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Studio and Web manifests do not have the same ordered stable slide identities.");
        // Both dictionary lookups succeed, because the slide id lists were just shown to be equal
        // and each dictionary is keyed by those ids.
        foreach (string slideId in studio.SlideIds)
        {
            HashSet<string> studioElements = studio.Elements[slideId];
            HashSet<string> webElements = web.Elements[slideId];
            // Element order inside a slide does not matter, because the comparison is between
            // sets.
            if (!webElements.SetEquals(studioElements))
                throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Studio and Web manifests do not have the same stable element identities.");
        }

        // pinnedElements is optional; a missing member or JSON null gives an empty set, so it
        // matches a manifest that has an empty array.
        var studioPinned = CollectElementIds(studioDocument.RootElement, "pinnedElements", "studio pinned elements", required: false);
        var webPinned = CollectElementIds(webDocument.RootElement, "pinnedElements", "web pinned elements", required: false);
        ValidateNoCrossCollectionIdentity(studio.Elements, studioPinned, "studio");
        ValidateNoCrossCollectionIdentity(web.Elements, webPinned, "web");
        if (!webPinned.SetEquals(studioPinned))
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Studio and Web manifests do not have the same stable pinned identities.");
    }

    /// <summary>
    /// Entry point used by version 2; it parses strictly and applies the same uniqueness rules as a
    /// single version 1 projection.
    /// </summary>
    internal static void ValidateCanonicalIdentities(byte[] manifest)
    {
        using var document = ParseStrictJson(manifest);
        ValidateCanonicalIdentities(document.RootElement, "project");
    }

    /// <summary>
    /// Requires a slides array, unique slide ids, element ids that are unique across all slides,
    /// unique pinned ids, and no pinned id that also appears on a slide.
    /// </summary>
    private static void ValidateCanonicalIdentities(JsonElement root, string owner)
    {
        (IReadOnlyList<string> SlideIds, IReadOnlyDictionary<string, HashSet<string>> Elements)
            projection = CollectSlideElements(root, owner);
        var pinned = CollectElementIds(
            root,
            "pinnedElements",
            owner + " pinned elements",
            required: false);
        ValidateNoCrossCollectionIdentity(projection.Elements, pinned, owner);
    }

    /// <summary>
    /// Returns the slide ids in document order and a map from each slide id to its element ids.
    /// Element ids must be unique across the whole document, so slide A with [e1] and slide B with
    /// [e1] fails. An empty slides array gives empty results.
    /// </summary>
    private static (IReadOnlyList<string> SlideIds, IReadOnlyDictionary<string, HashSet<string>> Elements) CollectSlideElements(
        JsonElement root,
        string owner)
    {
        if (!root.TryGetProperty("slides", out JsonElement slides) || slides.ValueKind != JsonValueKind.Array)
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Exchange manifest slides are missing.");
        var result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var orderedSlideIds = new List<string>();
        var globalElementIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonElement slide in slides.EnumerateArray())
        {
            string slideId = GetRequiredStableId(slide, owner + " slide");
            // The slide's elements are collected before TryAdd, so a repeated slide id is reported
            // only after its elements have passed their own checks.
            if (!result.TryAdd(slideId, CollectElementIds(slide, "elements", owner + " elements", required: true)))
                throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Exchange manifest has duplicate slide identities.");
            orderedSlideIds.Add(slideId);
            foreach (string elementId in result[slideId])
            {
                if (!globalElementIds.Add(elementId))
                    throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Exchange manifest has duplicate element identities.");
            }
        }
        return (orderedSlideIds, result);
    }

    /// <summary>
    /// Reads the array member propertyName and returns the ids of its items. A missing member or
    /// null throws when required is true and otherwise gives an empty set; any other non-array
    /// value, and any id repeated within the array, throws.
    /// </summary>
    private static HashSet<string> CollectElementIds(JsonElement owner, string propertyName, string description, bool required)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (!owner.TryGetProperty(propertyName, out JsonElement elements) || elements.ValueKind == JsonValueKind.Null)
        {
            if (required)
                throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Exchange element collection is missing.");
            return ids;
        }
        if (elements.ValueKind != JsonValueKind.Array)
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Exchange element collection is invalid.");
        foreach (JsonElement element in elements.EnumerateArray())
        {
            if (!ids.Add(GetRequiredStableId(element, description)))
                throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Exchange manifest has duplicate element identities.");
        }
        return ids;
    }

    private static void ValidateNoCrossCollectionIdentity(
        IReadOnlyDictionary<string, HashSet<string>> slides,
        IReadOnlySet<string> pinned,
        string owner)
    {
        // Example: a slide element "e1" together with a pinned element "e1" makes this true and
        // rejects the manifest.
        bool crossOwnerCollision = slides.Values.Any(elements => elements.Overlaps(pinned));
        if (crossOwnerCollision)
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Exchange manifest reuses an element identity across slide and pinned collections.");
    }

    /// <summary>
    /// Each item must be an object with a string "id" that is not empty or whitespace only; a
    /// numeric id such as 5, or "  ", is rejected. Ids are compared ordinally elsewhere, so "A" and
    /// "a" are different ids.
    /// </summary>
    private static string GetRequiredStableId(JsonElement element, string description)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty("id", out JsonElement id) ||
            id.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(id.GetString()))
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Exchange stable identity is missing.");
        return id.GetString()!;
    }

    /// <summary>
    /// Checks every entry in archive order and stops at the first failure. On success it returns a
    /// map keyed by exact FullName that all later lookups use.
    /// </summary>
    private static IReadOnlyDictionary<string, ZipArchiveEntry> ValidateArchiveIndex(ZipArchive archive)
    {
        if (!string.IsNullOrEmpty(archive.Comment))
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidArchive, "Archive comments are not supported.");
        if (archive.Entries.Count > MaximumEntryCount)
            throw CreateException(ProjectSyncArchiveErrorCode.OperationalLimitExceeded, "Project Sync archive contains too many entries.");

        var entriesByPath = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        // Case-insensitive, so "Resources/a.png" next to "resources/a.png" counts as a duplicate;
        // this set is also the input for the prefix collision check.
        var foldedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long declaredUncompressedBytes = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            ValidatePortableEntryPath(entry.FullName);
            // An empty Name means the full name ends in a separator, which marks a directory
            // entry.
            if (string.IsNullOrEmpty(entry.Name))
                throw CreateException(ProjectSyncArchiveErrorCode.InvalidEntryPath, "Directory entries are not accepted.");
            if (!foldedNames.Add(entry.FullName))
                throw CreateException(ProjectSyncArchiveErrorCode.DuplicateEntry, "Duplicate or case-colliding archive entry was found.");
            if (IsSymbolicLink(entry))
                throw CreateException(ProjectSyncArchiveErrorCode.InvalidArchive, "Link-like archive entries are not accepted.");
            // Entries with zero declared length skip the ratio test; a non-empty entry that
            // declares zero compressed bytes is rejected outright. The multiplication is done in
            // long.
            if (entry.Length > 0 && (entry.CompressedLength == 0 || entry.Length > entry.CompressedLength * MaximumCompressionRatio))
                throw CreateException(ProjectSyncArchiveErrorCode.OperationalLimitExceeded, "Archive entry exceeds the compression-ratio limit.");

            // checked makes an overflowing sum throw OverflowException, which the outer catch
            // reports as InvalidArchive. These are header-declared lengths, and ReadJsonEntryAsync
            // checks the real length of JSON entries.
            declaredUncompressedBytes = checked(declaredUncompressedBytes + entry.Length);
            if (entry.Length > MaximumSnapshotBytes || declaredUncompressedBytes > MaximumSnapshotBytes)
                throw CreateException(ProjectSyncArchiveErrorCode.OperationalLimitExceeded, "Project Sync archive exceeds the uncompressed snapshot limit.");
            // Allowed entries are the four fixed names plus any path under resources/; the
            // version-specific checks decide which manifests are required or forbidden.
            if (!IsExpectedEntry(entry.FullName))
                throw CreateException(ProjectSyncArchiveErrorCode.InvalidArchive, "Archive contains an entry outside the exchange contract.");
            entriesByPath.Add(entry.FullName, entry);
        }

        // Runs after the loop because a clashing prefix name can appear later in the archive than
        // the longer path.
        ValidateNoFilePrefixCollisions(foldedNames);
        return entriesByPath;
    }

    private static bool IsExpectedEntry(string entryName)
        => entryName is "project.json"
            or "presentation.json"
            or "exchange/snapshot.json"
            or "exchange/resources.json"
            || entryName.StartsWith("resources/", StringComparison.Ordinal);

    /// <summary>
    /// A path must be non-empty, at most 512 UTF-8 bytes, free of a leading '/', backslash and
    /// colon, and made only of printable ASCII (0x20 to 0x7E). Since non-ASCII is rejected, the
    /// byte count equals the character count.
    /// </summary>
    private static void ValidatePortableEntryPath(string entryName)
    {
        if (string.IsNullOrEmpty(entryName) ||
            Encoding.UTF8.GetByteCount(entryName) > 512 ||
            entryName[0] == '/' ||
            entryName.Contains('\\', StringComparison.Ordinal) ||
            entryName.Contains(':', StringComparison.Ordinal) ||
            entryName.Any(static character => character < 0x20 || character == 0x7f || character > 0x7f))
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidEntryPath, "Archive entry path is not portable.");

        // Split keeps empty pieces, so "a//b" or "a/" produces an empty segment, which the loop
        // below rejects.
        string[] segments = entryName.Split('/');
        if (segments.Length > MaximumPathDepth)
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidEntryPath, "Archive entry path is too deep.");
        foreach (string segment in segments)
        {
            if (segment.Length == 0 || segment is "." or "..")
                throw CreateException(ProjectSyncArchiveErrorCode.InvalidEntryPath, "Archive entry path contains an invalid segment.");
        }
        // Resource paths must also pass ProjectSyncExchangePathRules, the same rule
        // ValidateResourceIndex applies to the paths in the index.
        if (entryName.StartsWith("resources/", StringComparison.Ordinal))
            ProjectSyncExchangePathRules.ValidateCanonicalResourcePath(entryName);
    }

    /// <summary>
    /// Masks the upper 16 bits of the external attributes and compares them with a fixed value, and
    /// tests one bit in the lower 16 bits; either match rejects the entry as link-like.
    /// </summary>
    private static bool IsSymbolicLink(ZipArchiveEntry entry)
    {
        uint attributes = (uint)entry.ExternalAttributes;
        return (attributes >> 16 & 0xf000) == 0xa000 || (attributes & 0x400) != 0;
    }

    /// <summary>
    /// For each name, every prefix ending just before a '/' is looked up. "resources/a" and
    /// "resources/a/b.png" collide because "resources/a" is itself a file name. The lookup uses the
    /// set's case-insensitive comparer, so "Resources/A" collides too.
    /// </summary>
    private static void ValidateNoFilePrefixCollisions(IReadOnlySet<string> names)
    {
        foreach (string name in names)
        {
            int separator = name.IndexOf('/');
            while (separator >= 0)
            {
                if (names.Contains(name[..separator]))
                    throw CreateException(ProjectSyncArchiveErrorCode.DuplicateEntry, "Archive file and path prefix collide.");
                separator = name.IndexOf('/', separator + 1);
            }
        }
    }

    /// <summary>
    /// Allocates a buffer of exactly the declared length, fills it completely, then checks that the
    /// stream ends, so a stream that is shorter or longer than declared is rejected.
    /// </summary>
    private static async Task<byte[]> ReadJsonEntryAsync(ZipArchiveEntry entry, CancellationToken cancellationToken)
    {
        if (entry.Length > MaximumJsonEntryBytes || entry.Length > int.MaxValue)
            throw CreateException(ProjectSyncArchiveErrorCode.OperationalLimitExceeded, "Exchange JSON entry exceeds its processing limit.");
        // An uninitialized buffer is acceptable because the loop below either writes every byte or
        // throws.
        byte[] bytes = GC.AllocateUninitializedArray<byte>((int)entry.Length);
        await using Stream stream = entry.Open();
        int offset = 0;
        while (offset < bytes.Length)
        {
            int read = await stream.ReadAsync(bytes.AsMemory(offset), cancellationToken).ConfigureAwait(false);
            // A short stream raises EndOfStreamException, an IOException that the outer catch
            // wraps as InvalidArchive.
            if (read == 0)
                throw new EndOfStreamException("Exchange JSON entry ended unexpectedly.");
            offset += read;
        }
        // A one-byte probe read that still returns data means the stream is longer than the
        // declared length.
        if (await stream.ReadAsync(new byte[1], cancellationToken).ConfigureAwait(false) != 0)
            throw new InvalidDataException("Exchange JSON entry length is inconsistent.");
        return bytes;
    }

    /// <summary>
    /// The root must be an object whose schemaVersion is a JSON number that fits an Int32; "1" as a
    /// string, 1.5 or 3e10 all fail.
    /// </summary>
    private static int ReadEnvelopeSchemaVersion(byte[] bytes)
    {
        using JsonDocument document = ParseStrictJson(bytes);
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("schemaVersion", out JsonElement element) ||
            element.ValueKind != JsonValueKind.Number ||
            !element.TryGetInt32(out int schemaVersion))
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Exchange schema version is invalid.");
        return schemaVersion;
    }

    /// <summary>
    /// Requires exactly these seven root members in this order, with nothing missing or extra.
    /// manifests must then be exactly studio, web, resources, and each of those must be exactly
    /// path, sha256. The bytes are then parsed a second time by the serializer into the typed
    /// envelope.
    /// </summary>
    private static ProjectSyncSnapshotEnvelopeV1 DeserializeEnvelopeV1(byte[] bytes)
    {
        using JsonDocument document = ParseStrictJson(bytes);
        ValidatePropertyOrder(
            document.RootElement,
            [
                "schemaVersion",
                "snapshotId",
                "generation",
                "producer",
                "manifests",
                "opaqueSchemaVersion",
                "securityPolicyVersion",
            ]);
        // Cannot throw, because the order check just confirmed that manifests exists.
        JsonElement manifests = document.RootElement.GetProperty("manifests");
        ValidatePropertyOrder(
            manifests,
            [
                "studio",
                "web",
                "resources",
            ]);
        foreach (JsonProperty manifest in manifests.EnumerateObject())
            ValidatePropertyOrder(
                manifest.Value,
                ["path", "sha256"]);
        // The root has already been shown to be an object, so the null fallback only guards the
        // nullable return type.
        return JsonSerializer.Deserialize<ProjectSyncSnapshotEnvelopeV1>(bytes, StrictJsonOptions)
            ?? throw new JsonException("Snapshot envelope is missing.");
    }

    /// <summary>
    /// Same checks as version 1, except that manifests must contain exactly project and resources.
    /// </summary>
    private static ProjectSyncSnapshotEnvelopeV2 DeserializeEnvelopeV2(byte[] bytes)
    {
        using JsonDocument document = ParseStrictJson(bytes);
        ValidatePropertyOrder(
            document.RootElement,
            [
                "schemaVersion",
                "snapshotId",
                "generation",
                "producer",
                "manifests",
                "opaqueSchemaVersion",
                "securityPolicyVersion",
            ]);
        JsonElement manifests = document.RootElement.GetProperty("manifests");
        ValidatePropertyOrder(
            manifests,
            [
                "project",
                "resources",
            ]);
        foreach (JsonProperty manifest in manifests.EnumerateObject())
            ValidatePropertyOrder(
                manifest.Value,
                ["path", "sha256"]);
        return JsonSerializer.Deserialize<ProjectSyncSnapshotEnvelopeV2>(bytes, StrictJsonOptions)
            ?? throw new JsonException("Snapshot envelope is missing.");
    }

    /// <summary>
    /// Root members must be schemaVersion, generation, resources in that order. Each resource
    /// object must be path, length, sha256, with an optional mediaType that comes last;
    /// {"path","sha256","length"} fails.
    /// </summary>
    private static ProjectSyncResourceIndex DeserializeResourceIndex(byte[] bytes)
    {
        using JsonDocument document = ParseStrictJson(bytes);
        ValidatePropertyOrder(
            document.RootElement,
            [
                "schemaVersion",
                "generation",
                "resources",
            ]);
        JsonElement resources = document.RootElement.GetProperty("resources");
        if (resources.ValueKind != JsonValueKind.Array)
            throw new JsonException("Resource index resources member is not an array.");
        foreach (JsonElement resource in resources.EnumerateArray())
        {
            if (resource.ValueKind != JsonValueKind.Object)
                throw new JsonException("Resource index entry is not an object.");
            string[] memberNames = resource.EnumerateObject().Select(static property => property.Name).ToArray();
            // If mediaType is present anywhere in the object, the expected list includes it in
            // last place, so a mediaType that appears earlier fails the order comparison.
            string[] expectedMemberNames = resource.TryGetProperty("mediaType", out _)
                ? [
                    "path",
                    "length",
                    "sha256",
                    "mediaType",
                ]
                : ["path", "length", "sha256"];
            if (!memberNames.SequenceEqual(expectedMemberNames, StringComparer.Ordinal))
                throw new JsonException("Resource index property order is not canonical.");
        }
        return JsonSerializer.Deserialize<ProjectSyncResourceIndex>(bytes, StrictJsonOptions)
            ?? throw new JsonException("Resource index is missing.");
    }

    /// <summary>
    /// Rejects a UTF-8 BOM, trailing commas, comments and nesting deeper than 64, then rejects
    /// repeated property names at any depth. The caller owns the returned document and must dispose
    /// it; every caller here uses a using declaration.
    /// </summary>
    private static JsonDocument ParseStrictJson(byte[] bytes)
    {
        if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xef, 0xbb, 0xbf]))
            throw new JsonException("UTF-8 BOM is not accepted.");
        var document = JsonDocument.Parse(
            bytes,
            new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 64,
            });
        // JsonDocument keeps repeated property names, so a separate recursive walk is needed to
        // reject them.
        ValidateNoDuplicateProperties(document.RootElement);
        return document;
    }

    /// <summary>
    /// Recursion depth is bounded by the 64-level MaxDepth set in ParseStrictJson.
    /// </summary>
    private static void ValidateNoDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new JsonException("Duplicate JSON property is not accepted.");
                ValidateNoDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
                ValidateNoDuplicateProperties(item);
        }
    }

    /// <summary>
    /// Requires an object whose member names equal expectedNames exactly, in count, order and
    /// ordinal case.
    /// </summary>
    private static void ValidatePropertyOrder(
        JsonElement element,
        IReadOnlyList<string> expectedNames)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new JsonException("Exchange JSON member is not an object.");
        string[] actualNames = element.EnumerateObject()
            .Select(static property => property.Name)
            .ToArray();
        if (!actualNames.SequenceEqual(expectedNames, StringComparer.Ordinal))
            throw new JsonException("Exchange JSON property order is not canonical.");
    }

    /// <summary>
    /// In version 1 the schema, opaque-schema and security-policy versions must all be 1; producer
    /// must be exactly "studio" or "web", case-sensitive.
    /// </summary>
    private static void ValidateEnvelopeV1(ProjectSyncSnapshotEnvelopeV1 envelope)
    {
        if (envelope.SchemaVersion != 1 ||
            envelope.OpaqueSchemaVersion != 1 ||
            envelope.SecurityPolicyVersion != 1)
            throw CreateException(ProjectSyncArchiveErrorCode.UnsupportedVersion, "Exchange schema or policy version is unsupported.");
        ValidateCanonicalUuid(envelope.SnapshotId, "snapshotId");
        ValidateCanonicalUuid(envelope.Generation, "generation");
        if (envelope.Producer is not "studio" and not "web")
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Exchange producer is invalid.");
        // Each reference must name its fixed path and carry 64 lowercase hex characters.
        ValidateManifestReference(envelope.Manifests.Studio, "project.json");
        ValidateManifestReference(envelope.Manifests.Web, "presentation.json");
        ValidateManifestReference(envelope.Manifests.Resources, "exchange/resources.json");
    }

    private static void ValidateEnvelopeV2(ProjectSyncSnapshotEnvelopeV2 envelope)
    {
        // Version 2 raises only the schema version; the opaque-schema and security-policy versions
        // stay at 1.
        if (envelope.SchemaVersion != 2 ||
            envelope.OpaqueSchemaVersion != 1 ||
            envelope.SecurityPolicyVersion != 1)
            throw CreateException(
                ProjectSyncArchiveErrorCode.UnsupportedVersion,
                "Exchange schema or policy version is unsupported.");
        ValidateCanonicalUuid(envelope.SnapshotId, "snapshotId");
        ValidateCanonicalUuid(envelope.Generation, "generation");
        if (envelope.Producer is not "studio" and not "web")
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Exchange producer is invalid.");
        ValidateManifestReference(
            envelope.Manifests.Project,
            "project.json");
        ValidateManifestReference(
            envelope.Manifests.Resources,
            "exchange/resources.json");
    }

    /// <summary>
    /// Both versions map to one envelope type; the version 1 studio reference and the version 2
    /// project reference take the same position.
    /// </summary>
    private static ProjectSyncValidatedSnapshotEnvelope NormalizeEnvelope(
        ProjectSyncSnapshotEnvelopeV1 envelope)
        => new(
            envelope.SchemaVersion,
            envelope.SnapshotId,
            envelope.Generation,
            envelope.Producer,
            envelope.Manifests.Studio,
            envelope.Manifests.Resources,
            envelope.OpaqueSchemaVersion,
            envelope.SecurityPolicyVersion);

    private static ProjectSyncValidatedSnapshotEnvelope NormalizeEnvelope(
        ProjectSyncSnapshotEnvelopeV2 envelope)
        => new(
            envelope.SchemaVersion,
            envelope.SnapshotId,
            envelope.Generation,
            envelope.Producer,
            envelope.Manifests.Project,
            envelope.Manifests.Resources,
            envelope.OpaqueSchemaVersion,
            envelope.SecurityPolicyVersion);

    /// <summary>
    /// Round-trip check: the value must parse in "D" form and equal its own lowercase re-format, so
    /// an uppercase UUID parses but then fails the comparison.
    /// </summary>
    private static void ValidateCanonicalUuid(string value, string field)
    {
        if (!Guid.TryParseExact(value, "D", out Guid guid) || !string.Equals(guid.ToString("D"), value, StringComparison.Ordinal))
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Exchange " + field + " is not a canonical UUID.");
    }

    private static void ValidateManifestReference(ProjectSyncManifestReference reference, string expectedPath)
    {
        if (!string.Equals(reference.Path, expectedPath, StringComparison.Ordinal) ||
            !IsLowerSha256(reference.Sha256))
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Exchange manifest reference is invalid.");
    }

    /// <summary>
    /// The index must have schemaVersion 1 and the envelope's generation. Each path must be
    /// canonical, strictly ascending by ordinal order, and unique ignoring case; each length must
    /// be between 0 and the snapshot cap; each digest must be lowercase hex; and each media type
    /// must be valid. The path list must then equal the archive's resources/ entries.
    /// </summary>
    private static void ValidateResourceIndex(
        string generation,
        ProjectSyncResourceIndex index,
        IReadOnlyDictionary<string, ZipArchiveEntry> entries)
    {
        if (index.SchemaVersion != 1 || !string.Equals(index.Generation, generation, StringComparison.Ordinal))
            throw CreateException(ProjectSyncArchiveErrorCode.ResourceIndexMismatch, "Resource index generation does not match the snapshot envelope.");
        string? previousPath = null;
        // Case-insensitive, so "resources/A.png" and "resources/a.png" are rejected even though
        // they sort as distinct paths by ordinal order.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ProjectSyncResourceEntry resource in index.Resources)
        {
            ProjectSyncExchangePathRules.ValidateCanonicalResourcePath(resource.Path);
            // ">= 0" rejects both repeats and descending order; "resources/b" after "resources/a"
            // passes.
            if (previousPath is not null && string.CompareOrdinal(previousPath, resource.Path) >= 0)
                throw CreateException(ProjectSyncArchiveErrorCode.ResourceIndexMismatch, "Resource index is not sorted and unique.");
            if (!paths.Add(resource.Path) ||
                resource.Length < 0 || resource.Length > MaximumSnapshotBytes ||
                !IsLowerSha256(resource.Sha256) || !IsValidMediaType(resource.MediaType))
                throw CreateException(ProjectSyncArchiveErrorCode.ResourceIndexMismatch, "Resource index entry is invalid.");
            previousPath = resource.Path;
        }
        // The comparison works both ways: an archive resource missing from the index, or an
        // indexed path with no entry, fails.
        string[] actualPaths = entries.Keys.Where(static path => path.StartsWith("resources/", StringComparison.Ordinal))
            .OrderBy(static path => path, StringComparer.Ordinal).ToArray();
        if (!actualPaths.SequenceEqual(index.Resources.Select(static resource => resource.Path), StringComparer.Ordinal))
            throw CreateException(ProjectSyncArchiveErrorCode.ResourceIndexMismatch, "Resource index is not a complete archive inventory.");
    }

    /// <summary>
    /// null is allowed. Otherwise the value must be 3 to 127 characters long, contain exactly one
    /// '/', contain no ';', and use only lowercase letters, digits and + - . /. "image/png" passes;
    /// "Image/PNG" and "text/plain;charset=utf-8" fail.
    /// </summary>
    private static bool IsValidMediaType(string? mediaType)
    {
        if (mediaType is null)
            return true;
        if (mediaType.Length is < 3 or > 127 || mediaType.Count(static character => character == '/') != 1 ||
            mediaType.Contains(';', StringComparison.Ordinal))
            return false;
        return mediaType.All(static character => character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '+' or '-' or '.' or '/');
    }

    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase fails, which matches the lowercased digest
    /// computed in ValidateDigestAsync.
    /// </summary>
    private static bool IsLowerSha256(string? value)
        => value is { Length: 64 } && value.All(static character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// The reference path must equal the entry's full name. The decompressed content is then
    /// hashed, and the lowercase hex digest must equal the recorded value.
    /// </summary>
    private static async Task ValidateDigestAsync(
        ZipArchiveEntry entry,
        ProjectSyncManifestReference reference,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(entry.FullName, reference.Path, StringComparison.Ordinal))
            throw CreateException(ProjectSyncArchiveErrorCode.InvalidManifest, "Manifest path does not match its archive entry.");
        await using Stream stream = entry.Open();
        string computed = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
        if (!string.Equals(computed, reference.Sha256, StringComparison.Ordinal))
            throw CreateException(ProjectSyncArchiveErrorCode.DigestMismatch, "Exchange entry digest does not match its manifest.");
    }

    /// <summary>
    /// Lookup is by exact ordinal path; a miss becomes MissingEntry.
    /// </summary>
    private static ZipArchiveEntry RequireEntry(IReadOnlyDictionary<string, ZipArchiveEntry> entries, string path)
    {
        if (!entries.TryGetValue(path, out ZipArchiveEntry? entry))
            throw CreateException(ProjectSyncArchiveErrorCode.MissingEntry, "Required exchange archive entry is missing.");
        return entry;
    }

    /// <summary>
    /// Unknown members are rejected, and missing required constructor parameters or nulls in
    /// non-nullable members fail. Strict number handling rejects quoted numbers such as "1".
    /// </summary>
    private static JsonSerializerOptions CreateStrictJsonOptions() => new()
    {
        PropertyNameCaseInsensitive = false,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        NumberHandling = JsonNumberHandling.Strict,
        MaxDepth = 64,
    };

    /// <summary>
    /// Every coded failure is built here; an inner exception is set only when a library exception
    /// is wrapped.
    /// </summary>
    private static ProjectSyncArchiveValidationException CreateException(
        ProjectSyncArchiveErrorCode code,
        string message,
        Exception? innerException = null)
        => new(code, message, innerException);
}
