using System.Net;
using System.Net.Sockets;
using System.Text;
using CallaVia.Studio.Ai.Generation;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.AiText;
using CallaVia.Studio.Services.EditorApi;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class EditorApiLoopbackTests
{
    private sealed class FixedOrganization : IEditorOrganizationProvider
    {
        public Task<string?> GetOrganizationIdAsync(CancellationToken ct) =>
            Task.FromResult<string?>("7d5c7a16-63c3-4b8c-9a7e-2a4f5f3f0c11");
    }

    // Answers one request at the loopback with the given status and body, and hands back the request body.
    private static async Task<(T Result, string RequestBody, string RequestPath)> CallAsync<T>(
        int status, string body, Func<HttpClient, Task<T>> call)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var requestBody = await reader.ReadToEndAsync();
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
            return (requestBody, context.Request.Url!.AbsolutePath);
        });
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(10) };
        var result = await call(http);
        var (requestBody, path) = await served.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);
        return (result, requestBody, path);
    }

    private static TextImprovementService CreateService(HttpClient http) =>
        new(new EditorApiClient(http, new FixedOrganization()), new SceneOperationScopes(new UndoRedoManager()));

    [Fact]
    public async Task ImproveTextPostsTheSegmentsAndReturnsTheImprovedText()
    {
        var text = new TextProperties { Text = "helo world" };

        var (result, requestBody, path) = await CallAsync(200, """{"segments":["Hello, world."]}""",
            http => CreateService(http).ImproveAsync(text, TestContext.Current.CancellationToken));

        Assert.Equal("/api/v1/ai/text/improve", path);
        Assert.Contains("helo world", requestBody);
        Assert.True(result.IsImproved);
        Assert.Equal("Hello, world.", string.Concat(result.Runs.Select(run => run.Text)));
    }

    [Fact]
    public async Task AnErrorStatusMapsToItsStatusAndToEditorApiError()
    {
        var (result, _, _) = await CallAsync(429, """{"errorCode":"AiGenerationLimitExceeded"}""",
            http => new EditorApiClient(http, new FixedOrganization())
                .ImproveTextAsync(["helo"], TestContext.Current.CancellationToken));

        Assert.False(result.Success);
        var error = EditorApiError.From(result);
        Assert.Equal(429, error.StatusCode);
        Assert.Equal("AiGenerationLimitExceeded", error.ErrorCode);
        Assert.Equal(error.Message, error.ToResult<int>().ErrorMessage);

        var (improved, _, _) = await CallAsync(429, """{"errorCode":"AiGenerationLimitExceeded"}""",
            http => CreateService(http).ImproveAsync(new TextProperties { Text = "helo" }, TestContext.Current.CancellationToken));
        Assert.Equal(TextImprovementStatus.QuotaExceeded, improved.Status);
    }

    [Fact]
    public async Task BlankTextFailsWithoutARequest()
    {
        using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") };

        var result = await CreateService(http).ImproveAsync(new TextProperties { Text = "   " }, TestContext.Current.CancellationToken);

        Assert.Equal(TextImprovementStatus.EmptyText, result.Status);
    }
}
