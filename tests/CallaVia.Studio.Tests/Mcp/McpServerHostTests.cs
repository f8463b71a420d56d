/*
 * Starts a real McpServerHost for each test through IAsyncLifetime and reads the discovery JSON it
 * writes, which holds a url and a bearer token. It then connects an MCP client over streamable
 * HTTP with that token. The tests list tools, prompts and resources, call catalogue-backed tools,
 * check strict argument validation, check that HTTP requests without the token get 401, and check
 * that stopping removes the discovery file. A WindowlessBridge serves as the host bridge: it
 * records render requests and throws NotSupportedException from every window-bound member.
 * DisposeAsync closes the client, then the host, then deletes the temporary directory.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Slides.Motion;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Mcp.StudioControl;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace CallaVia.Studio.Tests.Mcp;

public sealed class McpServerHostTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own uniquely named temporary directory, so its discovery file
    /// cannot clash with another test's.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("callavia-mcp-").FullName;
    private readonly WindowlessBridge _bridge = new();
    /// <summary>
    /// Both fields are assigned in InitializeAsync, which xUnit runs before any test body, hence
    /// the null! initialisers.
    /// </summary>
    private McpServerHost _host = null!;
    private McpClient _client = null!;

    private string DiscoveryPath => Path.Combine(_directory, "mcp.json");

    public async ValueTask InitializeAsync()
    {
        _host = new McpServerHost(new McpHostOptions { Bridge = _bridge, McpJsonPath = DiscoveryPath });
        await _host.StartAsync(TestContext.Current.CancellationToken);
        // The discovery file is read only after StartAsync completes, since the host writes the
        // url and token while it starts.
        var (url, token) = ReadDiscovery();
        // The discovery token travels in an Authorization bearer header on every client request.
        // Without it the server answers 401, as RequestsWithoutTheTokenAreRefused shows.
        _client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(url),
            TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token },
        }), cancellationToken: TestContext.Current.CancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // The client is disposed first so its session ends while the server still answers. The
        // recursive delete then removes whatever remains in the directory.
        await _client.DisposeAsync();
        await _host.DisposeAsync();
        Directory.Delete(_directory, recursive: true);
    }

    /// <summary>
    /// Parses the discovery file afresh on each call. GetProperty throws if either url or token is
    /// absent.
    /// </summary>
    private (string Url, string Token) ReadDiscovery()
    {
        using var json = JsonDocument.Parse(File.ReadAllText(DiscoveryPath));
        return (json.RootElement.GetProperty("url").GetString()!, json.RootElement.GetProperty("token").GetString()!);
    }

    [Fact]
    public async Task ClientWithTokenListsToolsPromptsAndSkillResources()
    {
        var ct = TestContext.Current.CancellationToken;
        var url = new Uri(ReadDiscovery().Url);
        // The advertised endpoint is on the loopback address, and its port is the one the host
        // reports as bound.
        Assert.Equal(IPAddress.Loopback.ToString(), url.Host);
        Assert.Equal(_host.BoundPort, url.Port);

        var tools = (await _client.ListToolsAsync(cancellationToken: ct)).Select(tool => tool.Name).ToHashSet();
        // This is the exact number of registered tools, so adding or removing a tool means
        // changing it.
        Assert.Equal(111, tools.Count);
        Assert.Contains("studio_search_capabilities", tools);
        Assert.Contains("studio_get_guide", tools);
        Assert.Contains("motion_preview_transition", tools);
        // The legacy tools carry the names the capability catalogue lists for them.
        Assert.Contains("slide_add", tools);
        Assert.Contains("project_get_state", tools);

        var prompts = await _client.ListPromptsAsync(cancellationToken: ct);
        Assert.Equal(5, prompts.Count);

        // Resources come in pages of four; the client follows the cursors to the end.
        var resources = await _client.ListResourcesAsync(cancellationToken: ct);
        // Twenty resources at four per page means the client followed five pages of cursors.
        Assert.Equal(20, resources.Count);
        var skill = await _client.ReadResourceAsync("skill://callavia-studio-operator/SKILL.md", cancellationToken: ct);
        var text = Assert.IsType<TextResourceContents>(Assert.Single(skill.Contents)).Text;
        // The skill file opens with a front-matter block that uses LF line endings and names the
        // skill.
        Assert.StartsWith("---\nname: callavia-studio-operator\n", text);
    }

    [Fact]
    public async Task OfflineToolsAnswerFromTheCatalogues()
    {
        // A search for camera must surface the elements.camera capability among its results.
        var search = await Call("studio_search_capabilities", new() { ["query"] = "camera" });
        Assert.Contains(search.GetProperty("capabilities").EnumerateArray(),
            entry => entry.GetProperty("id").GetString() == "elements.camera");

        // Every distinct ElementType value has its entry; same-value aliases share one.
        foreach (var type in Enum.GetValues<ElementType>().Distinct())
            Assert.Equal(type.ToString(), StudioCapabilityCatalog.Get($"elements.{type.ToString().ToLowerInvariant()}", StudioToolSurface.NativeHttp).Title);

        var guide = await Call("studio_get_guide", new() { ["recipe"] = "first-recording" });
        Assert.Equal("skill://callavia-studio-operator/SKILL.md", guide.GetProperty("resourceUri").GetString());
        Assert.Contains("## Recipe: first-recording", guide.GetProperty("text").GetString());
        // The text after the first-recording heading contains no further recipe heading, so the
        // guide returns only that recipe rather than the whole skill file.
        Assert.DoesNotContain("## Recipe:", guide.GetProperty("text").GetString()!.Split("## Recipe: first-recording")[1]);

        var schema = await Call("studio_settings_get_schema", new() { ["sectionId"] = "recording" });
        // The recording section's schema lists outputPath as its first field.
        Assert.Equal("outputPath", schema.GetProperty("fields")[0].GetProperty("id").GetString());
    }

    [Fact]
    public async Task GuideAndSettingsSelectorsAreStrict()
    {
        // Giving both topic and recipe is an error, because the guide takes only one selector.
        var both = await _client.CallToolAsync("studio_get_guide", new Dictionary<string, object?> { ["topic"] = "camera", ["recipe"] = "first-recording" }, cancellationToken: TestContext.Current.CancellationToken);
        Assert.True(both.IsError);

        // The accepted outputPath value has a null path and the default mode.
        var valid = await Call("studio_settings_validate", new() { ["sectionId"] = "recording", ["fieldId"] = "outputPath", ["valueJson"] = """{"path":null,"mode":"default"}""" });
        Assert.True(valid.GetProperty("valid").GetBoolean());
        // Each case breaks one rule: an extra property, a relative path with literal mode, a
        // boolean for language, and a string for a boolean setting.
        foreach (var (section, field, value) in new[]
        {
            ("recording", "outputPath", """{"path":null,"mode":"default","extra":1}"""),
            ("recording", "outputPath", """{"path":"relative/dir","mode":"literal"}"""),
            ("general", "language", "true"),
            ("general", "checkForUpdatesOnStartup", "\"yes\""),
        })
        {
            var result = await _client.CallToolAsync("studio_settings_validate", new Dictionary<string, object?> { ["sectionId"] = section, ["fieldId"] = field, ["valueJson"] = value }, cancellationToken: TestContext.Current.CancellationToken);
            // The offending value is passed as the assertion message, so a failure names the case
            // that was wrongly accepted.
            Assert.True(result.IsError, value);
        }
    }

    [Fact]
    public async Task RequestsWithoutTheTokenAreRefused()
    {
        var ct = TestContext.Current.CancellationToken;
        // A plain HttpClient skips the MCP client and its bearer header, so the server's own token
        // check is what answers.
        using var http = new HttpClient();
        var url = ReadDiscovery().Url;
        // A null entry sends no Authorization header at all; the other entry sends a wrong token.
        foreach (var authorization in new[] { null, "Bearer wrong" })
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent("""{"jsonrpc":"2.0","id":1,"method":"ping"}""", Encoding.UTF8, "application/json"),
            };
            // Both media types a streamable HTTP client must accept are listed, so the 401 comes
            // from authentication rather than content negotiation.
            request.Headers.Accept.ParseAdd("application/json, text/event-stream");
            if (authorization is not null) request.Headers.Authorization = AuthenticationHeaderValue.Parse(authorization);
            using var response = await http.SendAsync(request, ct);
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }
    }

    [Fact]
    public async Task StopRetiresTheDiscoveryFileAndPort()
    {
        // After StopAsync the host reports no bound port and has deleted the discovery file.
        // DisposeAsync later runs on this already stopped host.
        await _host.StopAsync(TestContext.Current.CancellationToken);
        Assert.Null(_host.BoundPort);
        Assert.False(File.Exists(DiscoveryPath));
    }

    /// <summary>
    /// Both slides run for 2000 ms on a 1920x1080 canvas at 30 fps. s1 enters with a 0 ms cut and
    /// s2 with a 600 ms fade.
    /// </summary>
    private const string TwoSlideDeck = """
        {"schemaVersion":"2.0",
         "deck":{"id":"deck","title":"Deck","locale":"en","canvas":{"width":1920,"height":1080,"fps":30}},
         "assets":[],
         "slides":[{"id":"s1","title":"One","durationMs":2000,"background":"#FFFFFFFF",
           "composition":{"mode":"freeform","elements":[]},
           "timeline":{"playbackMode":"automatic","tracks":[]},
           "transition":{"type":"cut","durationMs":0}},
          {"id":"s2","title":"Two","durationMs":2000,"background":"#FF000000",
           "composition":{"mode":"freeform","elements":[]},
           "timeline":{"playbackMode":"automatic","tracks":[]},
           "transition":{"type":"fade","durationMs":600}}]}
        """;

    [Fact]
    public async Task PreviewsCompileTheSpecAndRenderTheSelectedSlide()
    {
        var ct = TestContext.Current.CancellationToken;
        var preview = await _client.CallToolAsync("motion_preview", new Dictionary<string, object?> { ["specJson"] = TwoSlideDeck, ["slideId"] = "s2", ["timeMs"] = 500, ["width"] = 480 }, cancellationToken: ct);
        Assert.NotEqual(true, preview.IsError);
        Assert.IsType<ImageContentBlock>(preview.Content[0]);
        var (scene, height) = Assert.Single(_bridge.Previews);
        Assert.Equal("Two", scene.Metadata.Title);
        // With width 480 on a 1920x1080 canvas, the preview height is 480 * 1080 / 1920 = 270, and
        // that is what the bridge recorded for slide s2, titled Two.
        Assert.Equal(270, height);

        // Composition previews need a declared presenter; the bridge is not asked to render.
        var composition = await _client.CallToolAsync("composition_preview", new Dictionary<string, object?> { ["specJson"] = TwoSlideDeck, ["slideId"] = "s1", ["timeMs"] = 0 }, cancellationToken: ct);
        Assert.True(composition.IsError);
        // The error code is carried in the text of the first content block.
        Assert.Contains("PRESENTER_REQUIRED", Assert.IsType<TextContentBlock>(composition.Content[0]).Text);

        // The transition is the destination slide's: 600 ms bounds the transition-local time.
        var late = await _client.CallToolAsync("motion_preview_transition", new Dictionary<string, object?> { ["specJson"] = TwoSlideDeck, ["fromSlideId"] = "s1", ["toSlideId"] = "s2", ["timeMs"] = 700 }, cancellationToken: ct);
        // A time of 700 ms is past the 600 ms transition, so the call fails. The single recorded
        // transition below shows this request never reached the bridge.
        Assert.True(late.IsError);
        // A time of 300 ms lies inside the transition, and fromTimeMs 2000 is the end of s1's 2000
        // ms duration.
        var transition = await _client.CallToolAsync("motion_preview_transition", new Dictionary<string, object?> { ["specJson"] = TwoSlideDeck, ["fromSlideId"] = "s1", ["toSlideId"] = "s2", ["timeMs"] = 300, ["fromTimeMs"] = 2000 }, cancellationToken: ct);
        Assert.NotEqual(true, transition.IsError);
        var request = Assert.Single(_bridge.Transitions);
        // The request pairs the source and destination scenes and carries s2's 600 ms transition.
        Assert.Equal(("One", "Two", 600), (request.FromScene.Metadata.Title, request.ToScene.Metadata.Title, request.Transition.DurationMs));
        // There is still only one slide preview: the transition went to the transition renderer,
        // and the failed composition preview added none.
        Assert.Single(_bridge.Previews);
    }

    /// <summary>
    /// Use this only for calls expected to succeed. IsError may be null, hence NotEqual(true). The
    /// first content block's text is parsed as JSON and its root is returned.
    /// </summary>
    private async Task<JsonElement> Call(string tool, Dictionary<string, object?> arguments)
    {
        var result = await _client.CallToolAsync(tool, arguments, cancellationToken: TestContext.Current.CancellationToken);
        Assert.NotEqual(true, result.IsError);
        return JsonDocument.Parse(Assert.IsType<TextContentBlock>(result.Content[0]).Text).RootElement;
    }

    /// <summary>
    /// Rendering needs the app's compositor, so this bridge records what it is asked to render and
    /// answers with a placeholder image; everything else the app answers from its window is
    /// unsupported here.
    /// </summary>
    private sealed class WindowlessBridge : IMcpHostBridge
    {
        /// <summary>
        /// Holds each slide preview's scene and requested height, in call order, for the tests to
        /// inspect.
        /// </summary>
        public List<(Scene Scene, int Height)> Previews { get; } = [];
        public List<McpMotionTransitionPreviewRequest> Transitions { get; } = [];
        /// <summary>
        /// Every render call returns this same result instance, with a four-byte image payload.
        /// </summary>
        private static readonly McpMotionPreviewResult Placeholder = new([0x89, 0x50, 0x4E, 0x47], null!);
        /// <summary>
        /// Every window-bound member throws this exception, so any call that needs the app window
        /// fails the test.
        /// </summary>
        private static NotSupportedException NoWindow() => new("No Studio window in this test.");
        public Project Project => throw NoWindow();
        public IUndoableSceneOperationsBridge UndoableOps => throw NoWindow();
        public McpMotionContext GetMotionContext() => throw NoWindow();
        public JsonElement GetMotionScene(Guid slideId, CancellationToken cancellationToken) => throw NoWindow();
        public McpMotionApplyResult PatchMotion(McpMotionPatchRequest request, CancellationToken cancellationToken) => throw NoWindow();
        public Task<McpMotionApplyResult> ApplyMotionAsync(McpMotionApplyRequest request, MotionCompilation compilation, CancellationToken cancellationToken) => throw NoWindow();
        public McpMotionApplyResult ApplyGeneratedSlides(string documentToken, long expectedRevision, IReadOnlyList<Scene> scenes, CancellationToken cancellationToken) => throw NoWindow();
        public Task<McpAssetInfo> ImportMotionAssetAsync(string sourceKind, string source, string attribution, CancellationToken cancellationToken) => throw NoWindow();
        public bool ReleaseMotionAsset(string assetRef) => throw NoWindow();
        /// <summary>
        /// Only the scene and height are recorded; compilation, time, phase, width and click
        /// ordinal are ignored.
        /// </summary>
        public Task<McpMotionPreviewResult> RenderMotionPreviewAsync(MotionCompilation compilation, Scene scene, double timeMs, AnimationPhase phase, int width, int height, int releasedClickOrdinal, CancellationToken cancellationToken)
        {
            Previews.Add((scene, height));
            return Task.FromResult(Placeholder);
        }
        /// <summary>
        /// The whole request is kept so the tests can read both scenes and the transition from it.
        /// </summary>
        public Task<McpMotionPreviewResult> RenderMotionTransitionPreviewAsync(MotionCompilation compilation, McpMotionTransitionPreviewRequest request, CancellationToken cancellationToken)
        {
            Transitions.Add(request);
            return Task.FromResult(Placeholder);
        }
        public Task<T> InvokeOnUiThreadAsync<T>(Func<T> action, CancellationToken ct) => throw NoWindow();
        public Task InvokeOnUiThreadAsync(Action action, CancellationToken ct) => throw NoWindow();
        public Task<byte[]> RenderSlideThumbnailPngAsync(Scene scene, int width, int height, CancellationToken ct) => throw NoWindow();
        public Task<byte[]> CapturePreviewFullPngAsync(int targetWidth, int targetHeight, CancellationToken ct) => throw NoWindow();
    }
}
