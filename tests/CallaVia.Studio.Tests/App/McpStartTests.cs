using System.Text.Json;
using Avalonia.Headless.XUnit;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Mcp.UiDiagnostics;
using CallaVia.Studio.Services.Mcp.UiDiagnostics;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using Xunit;
using StudioApp = CallaVia.Studio.App;

namespace CallaVia.Studio.Tests.App;

[Collection(AppProfileCollection.Name)]
public class McpStartTests
{
    private const string McpOn = """{"enableMcpServer":true,"enableMcpUiDiagnostics":true}""";

    [AvaloniaFact]
    public async Task SavedMcpSettingStartsTheServerAtTheLicensedStart()
    {
        var data = Directory.CreateTempSubdirectory("callavia-xdg-").FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            await ProgramWindow.RunAsync(async (_, _) =>
            {
                var host = StudioApp.Services.GetRequiredService<McpServerHost>();
                await ProgramWindow.PumpUntil(() => host.BoundPort is not null);
                using var discovery = JsonDocument.Parse(File.ReadAllText(host.McpJsonPath));
                var connect = McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
                {
                    Endpoint = new Uri(discovery.RootElement.GetProperty("url").GetString()!),
                    TransportMode = HttpTransportMode.StreamableHttp,
                    AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + discovery.RootElement.GetProperty("token").GetString() },
                }));
                await ProgramWindow.PumpUntil(() => connect.IsCompleted);
                await using var client = await connect;
                Assert.Equal("callavia-studio", client.ServerInfo.Name);
            }, McpOn);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(data, recursive: true);
        }
    }

    [AvaloniaFact]
    public Task BindingLogAndWatchOperationsAreDispatched() => ProgramWindow.RunAsync(async (_, _) =>
    {
        McpAvaloniaBindingLogSource.Install();
        var bridge = StudioApp.Services.GetRequiredService<McpUiDiagnosticsBridge>();
        var ct = TestContext.Current.CancellationToken;
        var started = await bridge.ExecuteAsync(new McpUiDiagnosticsRequest("binding_log_start", ValueJson: """{"durationMs":5000}"""), ct);
        Assert.False(started.IsError, started.Data.ToString());
        var captureId = started.Data.GetProperty("captureId").GetString();
        foreach (var operation in new[] { "binding_log_poll", "binding_log_end" })
            Assert.False((await bridge.ExecuteAsync(new McpUiDiagnosticsRequest(operation) { CaptureId = captureId }, ct)).IsError, operation);
        var watch = await bridge.ExecuteAsync(new McpUiDiagnosticsRequest("watch_poll") { WatchId = "unknown" }, ct);
        Assert.Equal("UI_WATCH_UNKNOWN", watch.Data.GetProperty("error").GetProperty("code").GetString());
        Assert.False((await bridge.ExecuteAsync(new McpUiDiagnosticsRequest("runtime_memory"), ct)).IsError);
    }, McpOn);
}
