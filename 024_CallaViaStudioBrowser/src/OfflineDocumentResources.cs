/*
 * Serves an in-memory document set from a random per-instance origin and keeps the browser on one
 * page URL at a time. BeginNavigation picks the page, clears earlier failures and builds its
 * escaped URL. CanNavigate allows only that URL, ignoring any fragment, or about:blank before the
 * first navigation. TryGet maps request URLs on this origin back to resource keys and MIME types.
 * RecordFailure queues unmet requests, which ThrowIfFailed then reports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace CallaVia.Studio.Browser;

/// <summary>Serves one exact sandboxed navigation origin and captures required-resource failures.</summary>
public sealed class OfflineDocumentResources
{
    private readonly IReadOnlyDictionary<string, byte[]> _resources;
    private readonly ConcurrentQueue<string> _failures = new();
    /// <summary>
    /// A fresh GUID host under the reserved .invalid name gives each instance a distinct origin
    /// that cannot resolve on a real network.
    /// </summary>
    private readonly string _origin = $"https://{Guid.NewGuid():N}.callavia-document.invalid/";
    private string? _navigation;
    private readonly bool _allowFontSubstitution;

    public string ContentSecurityPolicy { get; }

    public OfflineDocumentResources(IReadOnlyDictionary<string, byte[]> resources, bool trustedScripts)
    {
        // The copy uses ordinal keys, so lookups are case-sensitive regardless of the comparer the
        // caller's dictionary uses.
        _resources = new Dictionary<string, byte[]>(resources, StringComparer.Ordinal);
        // Font failures are ignored only when scripts are untrusted.
        _allowFontSubstitution = !trustedScripts;
        ContentSecurityPolicy = "default-src 'none'; script-src " + (trustedScripts ? "'self' 'wasm-unsafe-eval'" : "'none'") +
            "; style-src 'self' 'unsafe-inline'; img-src 'self' data:; font-src 'self' data:; connect-src " +
            (trustedScripts ? "'self'" : "'none'") +
            "; object-src 'none'; frame-src 'none'; base-uri 'none'; form-action 'none'";
    }

    public string BeginNavigation(string resource)
    {
        if (!_resources.ContainsKey(resource)) throw new FileNotFoundException("The document page is missing.", resource);
        _failures.Clear();
        // Each path segment is escaped separately so slashes survive. Example: "a b/c.html"
        // becomes origin + "a%20b/c.html", and TryGet unescapes it back to "a b/c.html".
        var url = _origin + string.Join('/', resource.Split('/').Select(Uri.EscapeDataString));
        Volatile.Write(ref _navigation, url);
        return url;
    }

    public bool CanNavigate(string url)
    {
        var expected = Volatile.Read(ref _navigation);
        // && binds tighter than ||, so about:blank is accepted only while no navigation has begun.
        return expected is null && url == "about:blank" ||
            string.Equals(url.Split('#')[0], expected, StringComparison.Ordinal);
    }

    public bool TryGet(string url, out byte[] data, out string mime)
    {
        data = null!;
        mime = "application/octet-stream";
        // Scheme, host and port must match the origin exactly; everything else falls through to
        // the browser's normal handling.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) ||
            parsed.GetLeftPart(UriPartial.Authority) + "/" != _origin)
            return false;
        var logical = Uri.UnescapeDataString(parsed.AbsolutePath.TrimStart('/'));
        if (!_resources.TryGetValue(logical, out data!))
            return false;
        // Unknown extensions keep application/octet-stream.
        mime = Path.GetExtension(logical).ToLowerInvariant() switch
        {
            ".xhtml" or ".xht" => "application/xhtml+xml", ".htm" or ".html" => "text/html",
            ".css" => "text/css",
            ".mjs" or ".js" => "text/javascript", ".wasm" => "application/wasm", ".svg" => "image/svg+xml",
            ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp",
            ".ttf" => "font/ttf", ".otf" => "font/otf", ".woff" => "font/woff", ".woff2" => "font/woff2",
            _ => mime
        };
        return true;
    }

    public void RecordFailure(string url)
    {
        if (_allowFontSubstitution && Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
            Path.GetExtension(parsed.AbsolutePath).ToLowerInvariant() is ".ttf" or ".otf" or ".woff" or ".woff2")
            return;
        // Favicon requests never count as failures.
        if (!url.EndsWith("/favicon.ico", StringComparison.OrdinalIgnoreCase)) _failures.Enqueue(url);
    }

    public void ThrowIfFailed()
    {
        // Only the first failure is reported, and the queue is emptied only by the next
        // BeginNavigation.
        if (_failures.TryPeek(out var failure))
            throw new InvalidDataException("A document resource is missing or was blocked: " + failure);
    }
}
