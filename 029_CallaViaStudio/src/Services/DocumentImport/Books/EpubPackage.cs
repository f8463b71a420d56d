using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CallaVia.Studio.Services.DocumentImport.Books;

/// <summary>
/// Path is a key into the package's Resources dictionary, already resolved by Resolve.
/// </summary>
internal sealed record EpubChapter(string Path, bool FixedLayout);

internal sealed record EpubPackage(
    Dictionary<string, byte[]> Resources,
    IReadOnlyList<EpubChapter> Chapters)
{
    internal static EpubPackage Read(string path, CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(path);
        if (archive.Entries.Count > 20_000) throw new InvalidDataException("Too many EPUB resources.");
        var resources = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Directory entries end in a slash and carry no data, so they are skipped instead of
            // stored.
            if (entry.FullName.EndsWith('/')) continue;
            var name = entry.FullName;
            // Names must be plain forward-slash relative paths with no empty, "." or ".."
            // segments, because they become the exact keys that Resolve's output is later looked
            // up against.
            if (name.Contains('\\') || name.StartsWith('/') ||
                name.Split('/').Any(part => part is "." or ".." or ""))
                throw new InvalidDataException("Invalid EPUB resource path.");
            // The total expanded size is capped at 512 MiB and each entry at 128 MiB, so an entry
            // may claim at most the smaller of 128 MiB and what is left of the total budget.
            var remaining = 536_870_912L - total;
            if (entry.Length > Math.Min(134_217_728L, remaining))
                throw new InvalidDataException("EPUB expanded size exceeds the import limit.");
            using var input = entry.Open();
            var bytes = BookImportLimits.ReadEntry(
                input, cancellationToken,
                (int)Math.Min(134_217_728L, remaining));
            // Comparing the bytes actually read with the declared length rejects entries whose
            // header misstates their size.
            if (bytes.Length != entry.Length)
                throw new InvalidDataException("EPUB entry length does not match its metadata.");
            total += bytes.Length;
            if (!resources.TryAdd(name, bytes))
                throw new InvalidDataException("Duplicate EPUB resource path.");
        }
        var containerDocument = ReadXml(resources, "META-INF/container.xml");
        // Only the first rootfile is used; its full-path is resolved against the archive root.
        var rootfile = containerDocument.Descendants().FirstOrDefault(x => x.Name.LocalName == "rootfile");
        var packagePath = rootfile?.Attribute("full-path")?.Value ??
            throw new InvalidDataException("EPUB package is missing.");
        packagePath = Resolve("", packagePath);
        var document = ReadXml(resources, packagePath);
        // Manifest items are indexed by id; ToDictionary throws if two items share an id.
        var manifest = document.Descendants()
            .Where(x => x.Name.LocalName == "manifest")
            .Elements().Where(x => x.Name.LocalName == "item")
            .ToDictionary(x => (string?)x.Attribute("id") ?? throw new InvalidDataException("EPUB item has no identifier."),
                StringComparer.Ordinal);
        // A package-wide pre-paginated rendition:layout meta makes every chapter fixed layout
        // unless its itemref opts out.
        var globalFixedLayout = document.Descendants().Any(x =>
            x.Name.LocalName == "meta" &&
            (string?)x.Attribute("property") == "rendition:layout" &&
            x.Value.Trim() == "pre-paginated");
        var chapters = new List<EpubChapter>();
        foreach (var itemRef in document.Descendants()
            .Where(x => x.Name.LocalName == "spine")
            .Elements()
            .Where(x => x.Name.LocalName == "itemref"))
        {
            // Items marked linear="no" are left out of the chapter list but stay available as
            // resources.
            if ((string?)itemRef.Attribute("linear") == "no") continue;
            var id = (string?)itemRef.Attribute("idref") ?? "";
            if (!manifest.TryGetValue(id, out var item))
                throw new InvalidDataException("EPUB spine refers to a missing item.");
            // The seen set stops cyclic fallback chains. For example, an image/jpeg item whose
            // fallback is an XHTML item yields the XHTML item, while A falling back to B and B
            // back to A throws.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (true)
            {
                var type = (string?)item.Attribute("media-type");
                if (type is "application/xhtml+xml" or "text/html" or "text/x-oeb1-document" or "image/svg+xml") break;
                var fallback = (string?)item.Attribute("fallback") ?? "";
                if (!seen.Add(fallback) || !manifest.TryGetValue(fallback, out item))
                    throw new NotSupportedException("EPUB chapter has no supported HTML/SVG representation.");
            }
            // Manifest hrefs are relative to the package document, so "Text/c1.xhtml" in
            // "OEBPS/content.opf" becomes "OEBPS/Text/c1.xhtml".
            var href = Resolve(packagePath, (string?)item.Attribute("href") ?? "");
            if (!resources.ContainsKey(href))
                throw new InvalidDataException("EPUB chapter resource is missing.");
            var properties = ((string?)itemRef.Attribute("properties") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A per-item pre-paginated property wins; otherwise the global setting applies unless
            // the item says reflowable.
            chapters.Add(new EpubChapter(href,
                properties.Contains("rendition:layout-pre-paginated") ||
                (globalFixedLayout && !properties.Contains("rendition:layout-reflowable"))));
        }
        // The chapter count must be between 1 and 10,000 inclusive.
        if (chapters.Count is < 1 or > 10_000)
            throw new InvalidDataException("EPUB contains no readable spine.");
        // Decoding must come after chapter discovery only because it needs the parsed package
        // document; it rewrites bytes inside resources.
        DecodeFonts(resources, document);
        return new EpubPackage(resources, chapters);
    }

    internal static string Resolve(string basis, string relative)
    {
        // Empty, backslash, rooted and absolute URI references are refused before any resolution.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.StartsWith('/') ||
            Uri.TryCreate(relative, UriKind.Absolute, out _))
            throw new InvalidDataException("EPUB requires a local resource path.");
        // Resolution runs against a placeholder host so that standard relative-URI rules handle
        // ".." and "./". The host comparison then rejects any result that leaves that host.
        var root = new Uri("https://epub.invalid/");
        var uri = new Uri(new Uri(root, basis), relative);
        if (uri.Host != root.Host) throw new InvalidDataException("External EPUB resource path.");
        // The leading slash is dropped and percent-escapes are decoded so the result matches raw
        // archive entry names.
        return Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
    }

    private static XDocument ReadXml(IReadOnlyDictionary<string, byte[]> resources, string path)
    {
        if (!resources.TryGetValue(path, out var bytes))
            throw new InvalidDataException("Missing EPUB metadata: " + path);
        using var stream = new MemoryStream(bytes, writable: false);
        // DTDs are prohibited and no resolver is set, so entity declarations and external fetches
        // fail. Documents are capped at 8,388,608 characters.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 8_388_608
        };
        using var reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader);
    }

    private static void DecodeFonts(Dictionary<string, byte[]> resources, XDocument package)
    {
        if (!resources.ContainsKey("META-INF/encryption.xml")) return;
        // The publication identifier is the identifier element whose id matches the package root's
        // unique-identifier attribute, or empty if none matches.
        var identifierId = (string?)package.Root?.Attribute("unique-identifier");
        var publicationId = package.Descendants()
            .FirstOrDefault(x => x.Name.LocalName == "identifier" && (string?)x.Attribute("id") == identifierId)?.Value ?? "";
        foreach (var data in ReadXml(resources, "META-INF/encryption.xml").Descendants()
                     .Where(x => x.Name.LocalName == "EncryptedData"))
        {
            var method = (string?)data.Descendants().FirstOrDefault(x => x.Name.LocalName == "EncryptionMethod")
                ?.Attribute("Algorithm") ?? "";
            // CipherReference URIs are resolved against the archive root, not the package
            // document.
            var path = Resolve("", (string?)data.Descendants().FirstOrDefault(x => x.Name.LocalName == "CipherReference")
                ?.Attribute("URI") ?? "");
            if (!resources.TryGetValue(path, out var bytes))
                throw new InvalidDataException("Encrypted EPUB resource is missing.");
            byte[] key;
            int length;
            if (method == "http://www.idpf.org/2008/embedding" && !string.IsNullOrWhiteSpace(publicationId))
            {
                // For this method, whitespace is stripped from the identifier and SHA-1 hashes it
                // to a 20-byte key, which is applied to the first 1040 bytes.
                key = SHA1.HashData(Encoding.UTF8.GetBytes(string.Concat(
                    publicationId.Where(c => c is not ('\t' or '\n' or '\r' or ' ')))));
                length = 1040;
            }
            else if (method == "http://ns.adobe.com/pdf/enc#RC" &&
                     Guid.TryParse(publicationId.Replace("urn:uuid:", "", StringComparison.OrdinalIgnoreCase), out var guid))
            {
                // For this method, the identifier is parsed as a GUID after removing a "urn:uuid:"
                // prefix, and its 16 raw bytes become the key for the first 1024 bytes.
                key = Convert.FromHexString(guid.ToString("N"));
                length = 1024;
            }
            else throw new NotSupportedException("This EPUB uses unsupported encryption or DRM.");
            // The key is XORed cyclically over the leading bytes, stopping early for files shorter
            // than the length; the array is changed in place.
            for (var i = 0; i < Math.Min(length, bytes.Length); i++) bytes[i] ^= key[i % key.Length];
        }
    }
}
