/*
 * Hosts a small Kestrel web server that exposes one recording directory over the local network,
 * with start and stop serialized by a single semaphore. StartAsync validates the port and
 * directory, rejects drive roots and linked paths, and builds an empty web application with tight
 * limits listening on all IPv4 interfaces. It routes every request to HandleAsync and records the
 * port actually bound. _root and _application hold the running state, which StopAsync and
 * DisposeAsync clear, while ServeAssetAsync streams the embedded resources that listing pages
 * reference.
 */
using System.Net;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CallaVia.Studio.Services.LocalNetwork;

/// <summary>Embedded read-only LAN surface for the configured recording output directory only.</summary>
public sealed partial class RecordingFileServer : IAsyncDisposable
{
    /// <summary>
    /// A one-slot gate, so start and stop never interleave; every path that takes it releases it in
    /// a finally block.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private WebApplication? _application;
    private string _root = "";
    /// <summary>
    /// Holds 0 or 1 and is flipped once with Interlocked, so only the first DisposeAsync call stops
    /// the server.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Null while stopped; after a start it holds the bound port, which is chosen by the OS when 0
    /// was requested.
    /// </summary>
    public int? Port { get; private set; }
    public string SharePath => "/";

    public async Task StartAsync(string directory, int port, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            if (_application is not null) throw new InvalidOperationException("The file server is already running.");
            // A drive root keeps its separator after trimming, so it equals GetPathRoot and is
            // refused along with missing directories.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
            if (!Directory.Exists(root) || root == Path.GetPathRoot(root))
                throw new DirectoryNotFoundException("Select an existing recording directory, not an entire drive.");
            // Checks the directory and every ancestor before anything listens.
            RejectLinks(root);
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions
            { ApplicationName = typeof(RecordingFileServer).Assembly.GetName().Name, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.UseKestrelCore().ConfigureKestrel(options =>
            {
                options.AddServerHeader = false;
                // Allows at most 16 connections; a zero body limit rejects any request that
                // carries a body.
                options.Limits.MaxConcurrentConnections = 16;
                options.Limits.MaxRequestBodySize = 0;
                options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
                options.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(30);
                options.Listen(IPAddress.Any, port);
            });
            var app = builder.Build();
            // _root is set before the server starts listening and cleared again if the start
            // fails.
            _root = root;
            app.Run(HandleAsync);
            try
            {
                await app.StartAsync(cancellationToken).ConfigureAwait(false);
                // One Listen call yields exactly one address, and Single throws otherwise, which
                // lands in the catch below.
                var bound = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                    .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.Single();
                Port = new Uri(bound).Port;
                _application = app;
            }
            catch
            {
                // Disposing here leaves the instance stopped, so a later StartAsync can try again.
                await app.DisposeAsync().ConfigureAwait(false);
                _root = "";
                throw;
            }
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static async Task ServeAssetAsync(HttpContext context, string asset)
    {
        // Both prefixes are six characters long, so "fonts/x.woff2" and "x.woff2" resolve the same
        // resource.
        var name = asset.StartsWith("icons/", StringComparison.Ordinal) || asset.StartsWith("fonts/", StringComparison.Ordinal) ? asset[6..] : asset;
        // After stripping, an empty name or any remaining separator or NUL gives 404, so only flat
        // names reach the resource lookup.
        if (name.Length == 0 || name.IndexOfAny(['/', '\\', '\0']) >= 0)
        {
            context.Response.StatusCode = 404;
            return;
        }
        await using var stream = typeof(RecordingFileServer).Assembly.GetManifestResourceStream(RecordingFileListing.AssetPrefix + name);
        if (stream is null) { context.Response.StatusCode = 404; return; }
        context.Response.ContentType = Path.GetExtension(name) switch
        {
            ".css" => "text/css; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".ico" => "image/x-icon",
            ".woff2" => "font/woff2",
            _ => "text/plain; charset=utf-8"
        };
        // The length comes from the resource stream, and a HEAD request gets headers only.
        context.Response.ContentLength = stream.Length;
        if (!HttpMethods.IsHead(context.Request.Method))
            await stream.CopyToAsync(context.Response.Body, context.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>
    /// Walks from the path up through its parents until Parent returns null, throwing at the first
    /// reparse point such as a symbolic link or junction.
    /// </summary>
    private static void RejectLinks(string path)
    {
        FileSystemInfo? entry = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        while (entry is not null)
        {
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("Linked recording directories are not shared.");
            entry = entry is DirectoryInfo directory ? directory.Parent : ((FileInfo)entry).Directory;
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await StopOwnedAsync().ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// The caller must hold _lifecycle. The fields are cleared first, so even a failing stop leaves
    /// the instance stopped; graceful shutdown is capped at five seconds and disposal always runs.
    /// </summary>
    private async Task StopOwnedAsync()
    {
        var app = _application;
        _application = null;
        Port = null;
        if (app is null) return;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await app.StopAsync(timeout.Token).ConfigureAwait(false);
        }
        finally
        {
            await app.DisposeAsync().ConfigureAwait(false);
            _root = "";
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Once the flag is set, StartAsync throws ObjectDisposedException, and StopAsync waits for
        // any start already in progress to finish.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await StopAsync().ConfigureAwait(false);
    }
}
