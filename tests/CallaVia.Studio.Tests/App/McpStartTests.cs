/*
 * Starts the program with MCP settings switched on and exercises its MCP server and UI diagnostics
 * bridge. WithClient points XDG_DATA_HOME at a fresh temp directory and runs the program. It waits
 * for the server host to bind, reads the url and bearer token from the discovery JSON, and
 * connects a streamable HTTP client before handing it to a test. Calls are started as tasks, and
 * the UI is pumped until they complete, so the program's dispatcher keeps running while the test
 * waits. Other tests reach the diagnostics bridge and canvas bridge directly from App.Services.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Mcp.UiDiagnostics;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Mcp.UiDiagnostics;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using Xunit;
using StudioApp = CallaVia.Studio.App;

namespace CallaVia.Studio.Tests.App;

[Collection(AppProfileCollection.Name)]
public class McpStartTests
{
    /// <summary>
    /// Settings JSON passed to RunAsync; it enables both the server and UI diagnostics, which every
    /// test given it depends on.
    /// </summary>
    private const string McpOn = """{"enableMcpServer":true,"enableMcpUiDiagnostics":true}""";

    [AvaloniaFact]
    public Task SavedMcpSettingStartsTheServerAtTheLicensedStart() =>
        WithClient(client =>
        {
            // Connecting at all shows the saved setting started the server; the name check
            // confirms which server answered.
            Assert.Equal("callavia-studio", client.ServerInfo.Name);
            return Task.CompletedTask;
        });

    [AvaloniaFact]
    public Task McpSaveIsRefusedOnAWrongFileHash() => WithClient(async client =>
    {
        // Starts a tool call, pumps the UI until it finishes, and returns its structured JSON
        // result.
        async Task<JsonElement> Call(string tool, Dictionary<string, object?> arguments)
        {
            var call = client.CallToolAsync(tool, arguments).AsTask();
            await ProgramWindow.PumpUntil(() => call.IsCompleted);
            return (await call).StructuredContent!.Value;
        }
        var path = Path.Combine(Path.GetTempPath(), $"mcp-{Guid.NewGuid():N}.vlsp");
        // project_list supplies the active document token and its current revision, which each
        // later save quotes.
        var list = await Call("project_list", new());
        var document = list.GetProperty("activeDocumentToken").GetString();
        var revision = list.GetProperty("documents")[0].GetProperty("revision").GetInt64();
        // project_save_as writes the file and returns its SHA-256, used below as the expected
        // hash.
        var saved = await Call("project_save_as", new() { ["documentToken"] = document, ["expectedRevision"] = revision, ["idempotencyKey"] = "as", ["path"] = path });
        var bytes = File.ReadAllBytes(path);

        // An expected hash that does not match the file must make the save report applied as false
        // and leave the bytes on disk unchanged.
        var refused = await Call("project_save", new() { ["documentToken"] = document, ["expectedRevision"] = revision, ["idempotencyKey"] = "wrong", ["expectedFileSha256"] = new string('0', 64) });
        Assert.False(refused.GetProperty("applied").GetBoolean());
        Assert.Equal(bytes, File.ReadAllBytes(path));
        // Quoting the hash from save_as lets the save go through, and the returned hash must equal
        // the lowercase hex SHA-256 of the bytes now on disk.
        var again = await Call("project_save", new() { ["documentToken"] = document, ["expectedRevision"] = revision, ["idempotencyKey"] = "right", ["expectedFileSha256"] = saved.GetProperty("fileSha256").GetString() });
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))), again.GetProperty("fileSha256").GetString());
        File.Delete(path);
    });

    private static async Task WithClient(Func<McpClient, Task> use)
    {
        // A fresh XDG_DATA_HOME gives the program its own data location for this run; the previous
        // value is kept for restoring.
        var data = Directory.CreateTempSubdirectory("callavia-xdg-").FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            await ProgramWindow.RunAsync(async (_, _) =>
            {
                var host = StudioApp.Services.GetRequiredService<McpServerHost>();
                // The discovery file is read only after the host reports a bound port.
                await ProgramWindow.PumpUntil(() => host.BoundPort is not null);
                using var discovery = JsonDocument.Parse(File.ReadAllText(host.McpJsonPath));
                var connect = McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
                {
                    Endpoint = new Uri(discovery.RootElement.GetProperty("url").GetString()!),
                    TransportMode = HttpTransportMode.StreamableHttp,
                    AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + discovery.RootElement.GetProperty("token").GetString() },
                }));
                // Connecting needs the UI to keep running, so the test pumps until CreateAsync
                // completes before awaiting its result.
                await ProgramWindow.PumpUntil(() => connect.IsCompleted);
                await using var client = await connect;
                await use(client);
            }, McpOn);
        }
        finally
        {
            // Restores the previous value, null included if it was unset, before the temp data is
            // deleted.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(data, recursive: true);
        }
    }

    [AvaloniaFact]
    public Task BindingLogAndWatchOperationsAreDispatched() => ProgramWindow.RunAsync(async (_, _) =>
    {
        // The binding log source is installed before any capture is started.
        McpAvaloniaBindingLogSource.Install();
        var bridge = StudioApp.Services.GetRequiredService<McpUiDiagnosticsBridge>();
        var ct = TestContext.Current.CancellationToken;
        // A capture started with a duration returns a captureId, which the poll and end operations
        // must quote.
        var started = await bridge.ExecuteAsync(new McpUiDiagnosticsRequest("binding_log_start", ValueJson: """{"durationMs":5000}"""), ct);
        Assert.False(started.IsError, started.Data.ToString());
        var captureId = started.Data.GetProperty("captureId").GetString();
        foreach (var operation in new[] { "binding_log_poll", "binding_log_end" })
            Assert.False((await bridge.ExecuteAsync(new McpUiDiagnosticsRequest(operation) { CaptureId = captureId }, ct)).IsError, operation);
        // An unknown watch id comes back as an error code in the data, not as a thrown exception.
        var watch = await bridge.ExecuteAsync(new McpUiDiagnosticsRequest("watch_poll") { WatchId = "unknown" }, ct);
        Assert.Equal("UI_WATCH_UNKNOWN", watch.Data.GetProperty("error").GetProperty("code").GetString());
        Assert.False((await bridge.ExecuteAsync(new McpUiDiagnosticsRequest("runtime_memory"), ct)).IsError);
        var session = (await bridge.ExecuteAsync(new McpUiDiagnosticsRequest("info"), ct)).Data.GetProperty("controlSession").GetString();
        // The control session comes from the info read; an operation id that was never sent must
        // yield UI_OPERATION_UNKNOWN.
        var receipt = await bridge.ExecuteAsync(new McpUiDiagnosticsRequest("operation", ControlSession: session, OperationId: "never-sent"), ct);
        Assert.Equal("UI_OPERATION_UNKNOWN", receipt.Data.GetProperty("error").GetProperty("code").GetString());
    }, McpOn);

    [AvaloniaFact]
    public async Task InspectionSwitchedOnAfterTheBridgeIsMadeServesReads()
    {
        var settings = new AppSettings();
        using var bridge = new McpUiDiagnosticsBridge(settings);
        // The settings are switched on only after the bridge is constructed, so a successful read
        // shows the bridge checks them at call time.
        settings.EnableMcpServer = true;
        settings.EnableMcpUiDiagnostics = true;
        var read = await bridge.ExecuteAsync(new McpUiDiagnosticsRequest("runtime_memory"), TestContext.Current.CancellationToken);
        Assert.False(read.IsError, read.Data.ToString());
    }

    [AvaloniaFact]
    public Task CanvasStateReportsAMaximumThatAdmitsTheCurrentCanvas() => ProgramWindow.RunAsync(async (_, _) =>
    {
        // The host bridge is cast to its canvas interface, and the call is pumped to completion
        // like the tool calls above.
        var state = ((IMcpCanvasHostBridge)StudioApp.Services.GetRequiredService<IMcpHostBridge>()).GetCanvasStateAsync(TestContext.Current.CancellationToken);
        await ProgramWindow.PumpUntil(() => state.IsCompleted);
        var data = (await state).Data;
        // maximumLongDimension must be at least the larger of the current width and height.
        Assert.True(data.GetProperty("maximumLongDimension").GetInt32() >= Math.Max(data.GetProperty("width").GetInt32(), data.GetProperty("height").GetInt32()), data.ToString());
    }, McpOn);
}
