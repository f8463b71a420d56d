/*
 * Catalogs the app's compiled avares assets for diagnostics callers and serves their bytes by
 * opaque identifier. List walks the registered Avalonia asset loader and canonicalizes each URI.
 * Under a lock it gives each new canonical URI an identifier that embeds the current generation,
 * storing it in two maps. OpenAsync accepts only an identifier still in those maps, reads it
 * through ReadOwnedAsync under a byte cap, and rechecks the map afterwards. Reset swaps the
 * generation and empties both maps, so callers must List again before opening.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using Avalonia;
using Avalonia.Platform;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal sealed class McpUiAssetCatalog
{
    internal const int DefaultMaximumBytes = 65536;
    internal const int MaximumBytes = 1048576;
    internal const int MaximumAssetIds = 512;
    internal const int MaximumScannedAssets = 4096;
    internal const int MaximumPageSize = 200;

    private const string Authority = "BrireVia";
    private static readonly Assembly s_assembly = typeof(App).Assembly;
    /// <summary>
    /// Root URI that List enumerates and that ResolveLoader checks against the App assembly;
    /// canonical URIs are rebuilt relative to it.
    /// </summary>
    private static readonly Uri s_root = new("avares://BrireVia/");
    private static readonly UTF8Encoding s_utf8 = new(false, true);

    private readonly int _capacity;
    private readonly int _scanLimit;
    private readonly Lock _gate = new();
    /// <summary>
    /// Both maps hold the same Asset instances, one keyed by identifier for OpenAsync and one by
    /// canonical absolute URI so List reuses identifiers; they change only together under _gate.
    /// </summary>
    private readonly Dictionary<string, Asset> _assets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Asset> _uris = new(StringComparer.Ordinal);
    /// <summary>
    /// Thirty-two hex digits that every identifier carries at characters 6 to 37; Reset replaces
    /// it.
    /// </summary>
    private string _generation = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Cached after the first successful resolution; Reset does not clear it.
    /// </summary>
    private StandardAssetLoader? _loader;

    /// <summary>
    /// Capacity bounds how many identifiers exist at once and scanLimit how many loader entries one
    /// List call walks; each must lie in 1 through its Maximum constant.
    /// </summary>
    internal McpUiAssetCatalog(int capacity = MaximumAssetIds, int scanLimit = MaximumScannedAssets)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(capacity, MaximumAssetIds);
        ArgumentOutOfRangeException.ThrowIfLessThan(scanLimit, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(scanLimit, MaximumScannedAssets);
        _capacity = capacity;
        _scanLimit = scanLimit;
    }

    internal async Task<McpUiDiagnosticsResult> OpenAsync(
        string? assetId,
        int maximumBytes = DefaultMaximumBytes,
        CancellationToken cancellationToken = default)
    {
        // ValidId checks only the 71-character layout, not that the identifier was issued.
        if (!McpUiDiagnosticsBoundary.ValidScreenshotMaximumBytes(maximumBytes) || !ValidId(assetId))
        {
            return InvalidQuery();
        }

        Asset? entry;
        try
        {
            using var _ = _gate.EnterScope();
            // An identifier issued before the last Reset fails both the lookup and the generation
            // comparison, and either gives the same unknown result.
            if (!_assets.TryGetValue(assetId, out entry) || entry.Id[6..38] != _generation)
            {
                return Unknown();
            }
        }
        catch (AggregateException exception) when (McpUiDiagnosticsReadBoundary.OmittedProperty(exception))
        {
            return Unavailable();
        }
        var loader = ResolveLoader();
        if (loader is null)
        {
            return Unavailable();
        }
        try
        {
            // An asset listed earlier that the loader no longer resolves is reported as unknown,
            // not as a read failure.
            if (!loader.Exists(entry.Uri))
            {
                return Unknown();
            }
            await using var stream = loader.Open(entry.Uri) ?? throw new McpUiAssetReadException("UI_ASSET_UNAVAILABLE");
            byte[] bytes = await ReadOwnedAsync(stream, maximumBytes, cancellationToken).ConfigureAwait(false);
            // Rechecked because the lock was released while awaiting the read: a Reset in between
            // removes the identifier, and the bytes are dropped with a stale error.
            using var _ = _gate.EnterScope();
            if (!_assets.ContainsKey(assetId))
            {
                return Stale();
            }
            return McpUiDiagnosticsResult.Success(new UiAssetPayload(entry.Path, MediaType(entry.Path), bytes));
        }
        catch (McpUiAssetReadException exception)
        {
            // The code is UI_ASSET_TOO_LARGE or UI_ASSET_UNAVAILABLE, returned with one fixed
            // message.
            return McpUiDiagnosticsResult.Error(exception.Code, "The embedded asset cannot be read safely.");
        }
        catch (AggregateException exception) when (McpUiDiagnosticsReadBoundary.OmittedProperty(exception))
        {
            return Unavailable();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this caller's token is mapped; a cancellation from another
            // source propagates.
            return McpUiDiagnosticsResult.Error("UI_ASSET_READ_CANCELLED", "Reading the embedded asset was cancelled.");
        }
        catch (IOException)
        {
            return McpUiDiagnosticsResult.Error("UI_ASSET_READ_FAILED", "The embedded asset cannot be read safely.");
        }
        catch (NotSupportedException)
        {
            return McpUiDiagnosticsResult.Error("UI_ASSET_READ_FAILED", "The embedded asset cannot be read safely.");
        }
        catch (UnauthorizedAccessException)
        {
            return McpUiDiagnosticsResult.Error("UI_ASSET_READ_FAILED", "The embedded asset cannot be read safely.");
        }
    }

    /// <summary>
    /// One page of the app's embedded assets under the filter path, each with an identifier of the
    /// current generation that OpenAsync accepts. At most the scan limit is walked and at most the
    /// capacity of identifiers is kept; both truncations are reported.
    /// </summary>
    internal McpUiDiagnosticsResult List(string? filter, int offset, int limit, CancellationToken cancellationToken)
    {
        // A null filter lists everything; matching is ordinal and case-sensitive on the unescaped
        // path, so 'Assets/' matches 'Assets/logo.png' but not 'assets/logo.png'.
        string prefix = filter ?? string.Empty;
        // The filter obeys the same SafePath rules as asset paths but may be empty; an offset past
        // the result count yields an empty page.
        if (offset < 0 || limit is < 1 or > MaximumPageSize || prefix.Length > 1024 || !SafePath(prefix, allowEmpty: true))
            return InvalidQuery();
        var loader = ResolveLoader();
        if (loader is null) return Unavailable();
        var found = new List<Asset>();
        bool scanTruncated = false, capacityTruncated = false;
        int scanned = 0;
        try
        {
            foreach (Uri uri in loader.GetAssets(s_root, null))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The counter rises before the test, so with a scan limit of 2 a third entry sets
                // scanTruncated while exactly two report none; entries the filter rejects still
                // count.
                if (++scanned > _scanLimit) { scanTruncated = true; break; }
                if (!AssetUri(uri, out string path, out Uri canonical) || !path.StartsWith(prefix, StringComparison.Ordinal)) continue;
                using var _ = _gate.EnterScope();
                // A URI already catalogued keeps its identifier across List calls within one
                // generation, so identifiers from earlier pages stay valid.
                if (!_uris.TryGetValue(canonical.AbsoluteUri, out var asset))
                {
                    // At capacity only new URIs are dropped; known ones are still returned.
                    if (_assets.Count >= _capacity) { capacityTruncated = true; continue; }
                    // 'asset:' plus generation, ':' and a fresh 32-digit GUID gives the
                    // 71-character layout ValidId expects.
                    asset = new Asset("asset:" + _generation + ":" + Guid.NewGuid().ToString("N"), canonical, path);
                    _assets.Add(asset.Id, asset);
                    _uris.Add(canonical.AbsoluteUri, asset);
                }
                found.Add(asset);
            }
        }
        catch (AggregateException exception) when (McpUiDiagnosticsReadBoundary.OmittedProperty(exception))
        {
            return Unavailable();
        }
        // Sorting by path before paging gives the same order across calls whatever the loader's
        // enumeration order; total counts every match, not just the page.
        found.Sort((left, right) => string.CompareOrdinal(left.Path, right.Path));
        return McpUiDiagnosticsResult.Success(new
        {
            assets = found.Skip(offset).Take(limit).Select(asset => new { assetId = asset.Id, path = asset.Path, mediaType = MediaType(asset.Path) }).ToArray(),
            total = found.Count,
            offset,
            limit,
            scanTruncated,
            capacityTruncated
        });
    }

    /// <summary>
    /// Invalidates every issued identifier at once; an OpenAsync read already in flight then ends
    /// with the stale error.
    /// </summary>
    internal void Reset()
    {
        using var _ = _gate.EnterScope();
        _generation = Guid.NewGuid().ToString("N");
        _assets.Clear();
        _uris.Clear();
    }

    // Avalonia 12 keeps the locator out of its reference surface; the runtime assembly still
    // exposes it, so the registered loader is read through reflection.
    private static object? RegisteredAssetLoader()
    {
        // Either lookup yielding nothing makes the result null, which ResolveLoader treats as
        // unavailable.
        var locator = typeof(AvaloniaLocator)
            .GetProperty("Current", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?.GetValue(null);
        return locator?.GetType()
            .GetMethod("GetService", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, [typeof(Type)])
            ?.Invoke(locator, [typeof(IAssetLoader)]);
    }

    private StandardAssetLoader? ResolveLoader()
    {
        // Serves nothing unless the support flag is set, the App assembly is named exactly
        // Authority, and its manifest module name begins with it, ignoring case.
        if (!McpAvalonia12Diagnostics.IsSupported ||
            s_assembly.GetName().Name != Authority ||
            !s_assembly.ManifestModule.ScopeName.StartsWith(Authority, StringComparison.InvariantCultureIgnoreCase))
        {
            return null;
        }
        using (var _ = _gate.EnterScope())
        {
            if (_loader is not null)
            {
                return _loader;
            }
        }

        // Accepts only an exact StandardAssetLoader, not a subclass, whose root URI resolves to
        // the App assembly.
        var candidate = RegisteredAssetLoader() as StandardAssetLoader;
        if (candidate is null ||
            candidate.GetType() != typeof(StandardAssetLoader) ||
            candidate.GetAssembly(s_root, null) != s_assembly)
        {
            return null;
        }
        using (var _ = _gate.EnterScope())
        {
            // The lock is not held across the reflection lookup, so two callers may both resolve;
            // the first stored loader wins and both return it.
            _loader ??= candidate;
            return _loader;
        }
    }

    private static bool AssetUri(Uri uri, out string path, out Uri canonical)
    {
        path = string.Empty;
        canonical = s_root;
        // Accepts only a bare avares URI on the app's authority, compared ignoring case; a path of
        // '/' alone, longer than 3072 characters, or starting with '//' is rejected.
        if (!uri.IsAbsoluteUri ||
            uri.Scheme != "avares" ||
            !uri.Authority.Equals(Authority, StringComparison.OrdinalIgnoreCase) ||
            uri.UserInfo.Length != 0 ||
            uri.Query.Length != 0 ||
            uri.Fragment.Length != 0 ||
            !uri.IsDefaultPort ||
            uri.AbsolutePath.Length is < 2 or > 3072 ||
            uri.AbsolutePath[1] == '/')
        {
            return false;
        }

        // Unescaping happens once and SafePath then rejects any leftover '%', so '%2525' fails,
        // while an encoded '%2F' becomes a real separator subject to the segment rules.
        path = Uri.UnescapeDataString(uri.AbsolutePath[1..]);
        if (path.Length > 1024 || !SafePath(path, false) || path.EndsWith('/'))
        {
            return false;
        }
        // Reconstructing the URI from one unescaped result eliminates slash, dot and percent ambiguity.
        canonical = new Uri(
            s_root,
            string.Join('/', path.Split('/').Select(Uri.EscapeDataString)));
        // For example '/Assets/a%20b.png' yields path 'Assets/a b.png' and a canonical URI
        // re-escaped segment by segment to 'Assets/a%20b.png'.
        return true;
    }

    internal static async Task<byte[]> ReadOwnedAsync(
        Stream stream,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The stream is disposed on every exit, including when the argument checks below throw.
        await using var owner = stream.ConfigureAwait(false);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumBytes, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maximumBytes, MaximumBytes);
        cancellationToken.ThrowIfCancellationRequested();
        using var output = new MemoryStream(Math.Min(maximumBytes, 8192));
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(Math.Min(maximumBytes + 1, 8192));
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Requests at most one byte beyond what is still allowed: with a cap of 10, an
                // 11-byte stream returns 11 and trips the size check, while a 10-byte stream reads
                // 10, then a 1-byte request returning 0 ends the loop.
                int request = Math.Min(buffer.Length, maximumBytes - (int)output.Length + 1);
                int read = await stream.ReadAsync(
                    buffer.AsMemory(0, request),
                    cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (read == 0)
                {
                    return output.ToArray();
                }
                if (read > maximumBytes - output.Length)
                {
                    throw new McpUiAssetReadException("UI_ASSET_TOO_LARGE");
                }
                output.Write(buffer, 0, read);
            }
        }
        finally
        {
            // Cleared on return so asset bytes do not linger in the shared pool.
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer, true);
        }
    }

    private static bool SafePath(string path, bool allowEmpty)
    {
        // Rejects leading or doubled slashes, control characters, '#', '?', ':', '%', backslash,
        // and '.' or '..' segments; a trailing '/' passes here and AssetUri rejects it.
        if (!allowEmpty && path.Length == 0 ||
            path.StartsWith('/') ||
            path.Contains("//", StringComparison.Ordinal) ||
            path.Any(character => char.IsControl(character) ||
                character is '#' or '?' or ':' or '%' or '\\') ||
            path.Split('/').Any(segment => segment is "." or ".."))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Layout: 'asset:' (6 chars), generation GUID in 'N' form at 6 to 37, ':' at 38, item GUID at
    /// 39 to 70.
    /// </summary>
    private static bool ValidId([NotNullWhen(true)] string? id)
        => id is not null &&
            id.Length == 71 &&
            id.StartsWith("asset:", StringComparison.Ordinal) &&
            id[38] == ':' &&
            Guid.TryParseExact(id.AsSpan(6, 32), "N", out _) &&
            Guid.TryParseExact(id.AsSpan(39, 32), "N", out _);

    /// <summary>
    /// Takes the text from the last dot, lowercased, so 'icons/App.PNG' gives image/png; with no
    /// dot the whole path is compared and falls to application/octet-stream.
    /// </summary>
    private static string MediaType(string path)
        => (path[(path.LastIndexOf('.') >= 0 ? path.LastIndexOf('.') : 0)..].ToLowerInvariant()) switch
        {
            ".svg" => "image/svg+xml",
            ".json" => "application/json",
            ".txt" => "text/plain",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".ico" => "image/x-icon",
            ".ttf" => "font/ttf",
            _ => "application/octet-stream",
        };

    private static McpUiDiagnosticsResult InvalidQuery() => McpUiDiagnosticsResult.Error(
        "INVALID_UI_ASSET_QUERY",
        "Use a relative asset prefix, a bounded page and a byte limit between 1 and 1048576.");

    private static McpUiDiagnosticsResult Unknown() => McpUiDiagnosticsResult.Error(
        "UI_ASSET_ID_UNKNOWN",
        "List assets to obtain an asset identity from this diagnostics session.");

    private static McpUiDiagnosticsResult Stale() => McpUiDiagnosticsResult.Error(
        "UI_ASSET_ID_STALE",
        "The asset identity session changed. List assets again before opening them.");

    private static McpUiDiagnosticsResult Unavailable() => McpUiDiagnosticsResult.Error(
        "UI_ASSET_CATALOG_UNAVAILABLE",
        "The compiled Studio asset catalog is unavailable.");

    /// <summary>
    /// Path is the unescaped relative path used for filtering, sorting and media type; Uri is the
    /// canonical form given to the loader.
    /// </summary>
    private sealed record Asset(string Id, Uri Uri, string Path);
}

/// <summary>
/// Carries the code OpenAsync returns: ReadOwnedAsync raises it for oversize input, OpenAsync for a
/// null stream.
/// </summary>
internal sealed class McpUiAssetReadException(string code) : Exception("The embedded asset exceeds its byte limit.")
{
    internal string Code { get; } = code;
}

/// <summary>
/// The bytes of one embedded asset as diagnostics return them.
/// </summary>
internal sealed record UiAssetPayload(
    [property: System.Text.Json.Serialization.JsonPropertyName("path")] string Path,
    [property: System.Text.Json.Serialization.JsonPropertyName("mediaType")] string MediaType,
    [property: System.Text.Json.Serialization.JsonPropertyName("bytes")] byte[] Bytes);

/// <summary>
/// Byte budgets a diagnostics caller may ask for.
/// </summary>
internal static class McpUiDiagnosticsBoundary
{
    /// <summary>
    /// Inclusive range matching the catalog's MaximumBytes, so OpenAsync rejects a bad cap before
    /// ReadOwnedAsync would throw on it.
    /// </summary>
    internal static bool ValidScreenshotMaximumBytes(int maximumBytes) =>
        maximumBytes is >= 1 and <= McpUiAssetCatalog.MaximumBytes;
}

/// <summary>
/// Reflection reads across Avalonia's internals: a member the trimmed or newer framework no
/// longer carries surfaces as missing-member failures, which readers report as unavailable.
/// </summary>
internal static class McpUiDiagnosticsReadBoundary
{
    /// <summary>
    /// True only when flattening leaves at least one inner exception and every one is a
    /// missing-member, member-access or type-load failure; a lone MissingMethodException matches,
    /// but one alongside an IOException does not, and the exception propagates.
    /// </summary>
    internal static bool OmittedProperty(AggregateException exception) =>
        exception.Flatten().InnerExceptions is { Count: > 0 } inner && inner.All(error => error is MissingMemberException or MemberAccessException or TypeLoadException);
}
