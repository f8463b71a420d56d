/*
 * Hosts an MCP server inside the process on a loopback Kestrel listener whose single endpoint
 * requires a bearer token that is generated again on each start. StartAsync builds the
 * application, starts it, reads back the bound port and writes the URL and token to the discovery
 * file. StopAsync deletes that file before shutting the application down. Both run under one
 * lifecycle semaphore, so starts and stops never overlap, and a start while already running does
 * nothing. The bridge-backed tool instances share one bridge, the mutating tools share one lock
 * and the preview tools share one admission gate.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using CallaVia.Studio.Mcp.Authoring;
using CallaVia.Studio.Mcp.StudioControl;
using CallaVia.Studio.Mcp.Tools;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;

namespace CallaVia.Studio.Mcp;

/// <summary>
/// The in-process MCP server: streamable HTTP on 127.0.0.1 behind a per-start bearer token, with
/// the URL and token published in the discovery file while it runs.
/// </summary>
public sealed class McpServerHost : IAsyncDisposable
{
    /// <summary>
    /// Scheme name used both to register the bearer handler and as the default authentication
    /// scheme, so the endpoint's authorization requirement is checked against this handler.
    /// </summary>
    private const string Scheme = "McpBearer";
    private const string EndpointPath = "/mcp";

    private readonly McpHostOptions _options;
    /// <summary>One lock and one preview gate for the host's lifetime, shared by every tool.</summary>
    private readonly SemaphoreSlim _mutationLock = new(1, 1);
    private readonly McpPreviewAdmission _previewAdmission = new();
    /// <summary>
    /// Serializes StartAsync and StopAsync; _application and BoundPort are only written while it is
    /// held.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private WebApplication? _application;

    /// <summary>
    /// The options and their Bridge must be non-null; the discovery path falls back to the default
    /// location when none is given.
    /// </summary>
    public McpServerHost(McpHostOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.Bridge);
        _options = options;
        McpJsonPath = options.McpJsonPath ?? McpDiscoveryLocation.DefaultPath;
    }

    /// <summary>Port the server listens on while running; null when stopped.</summary>
    public int? BoundPort { get; private set; }

    public string McpJsonPath { get; }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Starting a host that is already running returns without issuing a new token or
            // touching the discovery file.
            if (_application is not null) return;
            // 32 random bytes give a 64-character lowercase hex token, new on every start.
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var app = Build(token);
            try
            {
                await app.StartAsync(cancellationToken).ConfigureAwait(false);
                // Exactly one listen address is configured, so Single holds; with port 0 the
                // reported address carries the port the OS chose.
                var bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
                var port = new Uri(bound).Port;
                // Discovery is written before the host is recorded as running; if writing fails,
                // the catch disposes the started app and the host stays stopped.
                WriteDiscovery($"http://127.0.0.1:{port}{EndpointPath}", token);
                _application = app;
                BoundPort = port;
            }
            catch
            {
                await app.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // State is cleared before the null check, so stopping a host that is already stopped
            // returns here and the finally still releases the lock.
            var app = _application;
            _application = null;
            BoundPort = null;
            if (app is null) return;
            // The discovery file goes first so no client picks up a token that is being retired.
            File.Delete(McpJsonPath);
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // Shutdown gets five seconds regardless of the caller's token, which only bounds
                // the wait for the lifecycle lock.
                await app.StopAsync(timeout.Token).ConfigureAwait(false);
            }
            finally
            {
                // Disposal runs even when the stop throws or times out.
                await app.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Disposal is a stop with no cancellation, so disposing twice or disposing a stopped host does
    /// nothing further.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private WebApplication Build(string token)
    {
        // The empty builder adds no default configuration, logging or server; Kestrel core,
        // routing, authentication and MCP are all added explicitly below.
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions
        { ApplicationName = typeof(McpServerHost).Assembly.GetName().Name, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelCore().ConfigureKestrel(options =>
        {
            options.AddServerHeader = false;
            // Port 0 asks the OS for a free port; the bound port is read back after start.
            options.Listen(IPAddress.Loopback, _options.FixedPort ?? 0);
        });
        builder.Services.AddRouting();
        builder.Services.AddAuthentication(Scheme)
            .AddScheme<McpBearerOptions, McpBearerHandler>(Scheme, options => options.ExpectedToken = token);
        builder.Services.AddAuthorization();

        var bridge = _options.Bridge;
        // Without a UI diagnostics bridge, the UI tools are still registered, against the disabled
        // instance.
        var ui = _options.UiDiagnosticsBridge ?? DisabledMcpUiDiagnosticsBridge.Instance;
        builder.Services.AddMcpServer(options =>
            {
                // The version is the assembly version, or 0.0.0 when the assembly has none.
                options.ServerInfo = new Implementation
                {
                    Name = "callavia-studio",
                    Version = typeof(McpServerHost).Assembly.GetName().Version?.ToString() ?? "0.0.0",
                };
                AuthoringSkillsProtocol.Configure(options);
            })
            .WithHttpTransport()
            .WithTools<AuthoringGuideTools>()
            .WithTools<MotionAuthoringTools>()
            .WithTools<RuntimeInfoTools>()
            .WithTools<StudioGuideTools>()
            .WithTools<StudioSettingsContractTools>()
            .WithTools(new StudioCapabilityTools(StudioToolSurface.NativeHttp))
            .WithTools(new ApplicationJobTools(bridge))
            .WithTools(new CanvasControlTools(bridge))
            .WithTools(new FrameSnapshotTools(bridge))
            .WithTools(new MotionAssetCatalogTools(bridge))
            .WithTools(new MotionAssetTools(bridge))
            .WithTools(new MotionFontTools(bridge))
            .WithTools(new PlaybackTools(bridge))
            .WithTools(new PreviewTools(bridge))
            .WithTools(new ProjectStateTools(bridge))
            .WithTools(new RecordingControlTools(bridge))
            .WithTools(new StudioOverviewTools(bridge))
            .WithTools(new SubtitleJobTools(bridge))
            .WithTools(new ElementTools(bridge, _mutationLock))
            .WithTools(new MotionProjectTools(bridge, _mutationLock))
            .WithTools(new ProjectWorkspaceTools(bridge, _mutationLock))
            .WithTools(new SlideGenerationTools(bridge, _mutationLock))
            .WithTools(new SlideTools(bridge, _mutationLock))
            .WithTools(new StudioSettingsTools(bridge, _mutationLock))
            .WithTools(new MotionBatchTools(bridge, _previewAdmission))
            .WithTools(new MotionPreviewTools(bridge, _previewAdmission))
            .WithTools(new ClipboardStateTools(ui))
            .WithTools(new UiControlTools(ui))
            .WithTools(new UiDiagnosticsTools(ui))
            .WithPrompts<AuthoringPromptTools>();

        var app = builder.Build();
        // Routing, authentication and authorization run in this order so the endpoint's
        // authorization requirement is evaluated against an authenticated request before MapMcp
        // handles it.
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapMcp(EndpointPath).RequireAuthorization();
        return app;
    }

    private void WriteDiscovery(string url, string token)
    {
        // The parent directory is created first because the discovery path may point into a folder
        // that does not exist yet; the file holds a JSON object with url and token and is
        // overwritten on each start.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(McpJsonPath))!);
        File.WriteAllText(McpJsonPath, JsonSerializer.Serialize(new { url, token }));
    }
}
