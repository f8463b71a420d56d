/*
 * Drives the full main window through ProgramWindow.RunAsync to test the settings pages (live
 * streaming, recording, virtual cameras, output graph buses), the source property panels (WebRTC,
 * camera, screen capture) and the audio mixer with its filter editor. Each test finds controls in
 * the logical or visual tree, then sets their values, raises click events or runs their commands.
 * It then pumps the UI with PumpUntil until the view model or saved AppSettings reflect the
 * change. The WebRTC tests point the session client at a loopback TcpListener through an
 * environment variable, and that listener answers one raw HTTP request per accepted connection.
 * All tests share AppProfileCollection, so xUnit runs them one after another and never in parallel
 * with each other.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Controls.Primitives;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Audio.Filters;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Controls.Audio;
using CallaVia.Studio.Controls.OutputGraph;
using CallaVia.Studio.Controls.Properties;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Output;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.WebRtc;
using CallaVia.Studio.Tests.EngineMiniAudio;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Audio;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using StudioApp = CallaVia.Studio.App;

namespace CallaVia.Studio.Tests.App;

/// <summary>The output settings pages and the source panels, as the main window opens them.</summary>
[Collection(AppProfileCollection.Name)]
public class OutputsAndSourcesTests
{
    /// <summary>
    /// Returns the first logical descendant of type T that the predicate accepts; a null predicate
    /// accepts any control. First throws when nothing matches, so a missing control fails the test
    /// at once instead of yielding null.
    /// </summary>
    private static T Find<T>(Window root, Func<T, bool>? match = null) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(control => match?.Invoke(control) ?? true);

    /// <summary>
    /// Single throws unless the main window owns exactly one SettingsWindow, so each test expects a
    /// single settings window to be open.
    /// </summary>
    private static Window SettingsWindow(MainWindow window) => window.OwnedWindows.OfType<SettingsWindow>().Single();

    [AvaloniaFact]
    public Task TheLiveButtonRefusesAnEmptyUrlAndStartsTheEnteredStreamToTheFFmpegFailure() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        // The Live button is identified by a TextBlock inside it whose text equals the ToolbarLive
        // resource string, so the lookup follows the loaded language resources rather than a fixed
        // label.
        var live = Find<Button>(window, button => button.GetLogicalDescendants().OfType<TextBlock>()
            .Any(text => text.Text == (string?)window.FindResource("ToolbarLive")));
        // With no stream URL entered, this first click only leads to the streaming settings page,
        // which the next PumpUntil waits for.
        live.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await ProgramWindow.PumpUntil(() => viewModel.Settings.SelectedPage is StreamingSettingsViewModel);
        var settings = SettingsWindow(window);
        // The page view model can be selected before its panel is in the settings window's tree,
        // so the test also waits for the panel itself.
        await ProgramWindow.PumpUntil(() => settings.GetLogicalDescendants().OfType<StreamingSettingsPanel>().Any());

        // Switching streaming on does not make it possible while the URL is still empty, as the
        // CanStream assertion checks.
        Find<CheckBox>(settings, box => box.DataContext is StreamingSettingsViewModel).IsChecked = true;
        Assert.False(viewModel.StreamingSettings.CanStream);
        // The URL points at loopback port 1; the test expects the run to end in a
        // NotSupportedException, not in a connection error.
        Find<TextBox>(settings, box => box.Name == "RtmpUrlInput").Text = "rtmp://127.0.0.1:1/live";
        Find<TextBox>(settings, box => box.Name == "StreamKeyInput").Text = "key";
        live.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // PumpUntil returns quietly when its 20 second limit passes, so a failure that never
        // arrives shows up in the assertions below.
        await ProgramWindow.PumpUntil(() => viewModel.StreamingStatus.Failure is not null);

        Assert.IsType<NotSupportedException>(viewModel.StreamingStatus.Failure);
        Assert.False(viewModel.StreamingStatus.IsLive);
    });

    [AvaloniaFact]
    public Task TheRecordingPageSavesTheChosenContainerAndEncoder() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        // The recording page view model is taken from the settings pages and opened directly, not
        // through the toolbar.
        var record = viewModel.Settings.Pages.Select(page => page.ViewModel).OfType<RecordSettingsViewModel>().Single();
        window.OpenSettingsWindow(record);
        var settings = SettingsWindow(window);
        await ProgramWindow.PumpUntil(() => settings.GetLogicalDescendants().OfType<RecordSettingsPanel>().Any());

        // A fresh profile starts with the software encoder selected.
        Assert.Equal(HardwareEncoderChoice.Software, Find<ComboBox>(settings, box => box.Name == "EncoderInput").SelectedItem);
        // Setting SelectedItem on the combo boxes goes through their bindings to the view model,
        // which writes the choice into the saved AppSettings.
        Find<ComboBox>(settings, box => box.Name == "ContainerFormatInput").SelectedItem = RecordingContainerFormat.Mkv;
        Find<ComboBox>(settings, box => box.Name == "EncoderInput").SelectedItem = HardwareEncoderChoice.Amf;
        var saved = StudioApp.Services.GetRequiredService<AppSettings>();
        // Only the container format is waited on, and it is checked as the string "Mkv". The
        // encoder is saved as its enum name too, as the ToString comparison below shows.
        await ProgramWindow.PumpUntil(() => saved.RecordingContainerFormat == "Mkv");

        Assert.Equal("Mkv", saved.RecordingContainerFormat);
        Assert.Equal(HardwareEncoderChoice.Amf.ToString(), saved.RecordingHardwareEncoder);
    });

    [AvaloniaFact]
    public Task TwoVirtualCamerasAreAddedOnANewProfile() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        window.OpenSettingsWindow(viewModel.Settings.Pages.First(page => page.ViewModel is InterfacesSettingsPageViewModel).ViewModel);
        var settings = SettingsWindow(window);
        await ProgramWindow.PumpUntil(() => settings.GetLogicalDescendants().OfType<VirtualCameraPanel>().Any());
        var cameras = (VirtualCameraViewModel)Find<VirtualCameraPanel>(settings).DataContext!;
        // Counts are taken relative to the starting count, so the test does not depend on how many
        // cameras a new profile begins with.
        var before = cameras.Cameras.Count;

        // The Add button is matched by its command instance, not by its label.
        var add = Find<Button>(settings, button => ReferenceEquals(button.Command, cameras.AddCameraCommand));
        // The command is executed directly, twice, to check that each call adds one more camera.
        add.Command!.Execute(null);
        add.Command.Execute(null);
        await ProgramWindow.PumpUntil(() => cameras.Cameras.Count == before + 2);

        Assert.Equal(before + 2, cameras.Cameras.Count);
        // Each added camera is also written to the saved AppSettings camera list.
        Assert.Equal(before + 2, StudioApp.Services.GetRequiredService<AppSettings>().VirtualCameraSettings.Cameras.Count);
    });

    [AvaloniaFact]
    public Task TheOutputGraphKeepsTheBusChosenOnEachOutputWhenAnotherIsSelectedOrThePageIsLeft() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        var graph = viewModel.Settings.OutputGraph;
        window.OpenSettingsWindow(graph);
        var settings = SettingsWindow(window);
        // The first FileOutputConfig node stands for the recording output and the first
        // RtmpOutputConfig node for the streaming output.
        var recording = graph.Graph.Nodes.First(node => node.Config is FileOutputConfig);
        var streaming = graph.Graph.Nodes.First(node => node.Config is RtmpOutputConfig);
        var track1 = graph.AudioBusOptions.Single(bus => bus.Name == "Track 1");
        var program = graph.AudioBusOptions.Single(bus => bus.Name == "Program");
        // Selects the node, then waits until the properties panel shows a bus combo box bound to
        // that node's config that already holds items. Reading SelectedItem before the list is
        // filled would see no selection.
        async Task<ComboBox> BusBox(OutputNode node)
        {
            graph.SelectedNode = node;
            await ProgramWindow.PumpUntil(() => settings.GetLogicalDescendants().OfType<ComboBox>()
                .Any(box => box.SelectedValueBinding is not null && box.DataContext == node.Config && box.ItemCount > 0));
            return Find<ComboBox>(settings, box => box.SelectedValueBinding is not null && box.DataContext == node.Config);
        }

        var document = viewModel.Workspace.ActiveDocument!;
        // Marks the current content version as saved, so the IsDirty checks that follow show only
        // what the bus boxes themselves change.
        document.MarkSaved(document.Project.ContentVersion);
        // An output without a bus shows the main bus, whose Id is null.
        Assert.Same(graph.AudioBusOptions[0], (await BusBox(recording)).SelectedItem);
        // Merely showing an output's bus box must not dirty the document.
        Assert.False(document.IsDirty);
        (await BusBox(recording)).SelectedItem = track1;
        (await BusBox(streaming)).SelectedItem = program;
        // Marks the document saved after the two bus choices, so the later IsDirty check tests
        // only leaving and reopening the page.
        document.MarkSaved(document.Project.ContentVersion);
        Assert.Same(track1, (await BusBox(recording)).SelectedItem);
        // Page 0 moves the settings window off the output graph; the wait below lasts until its
        // panel has left the tree before the page is reopened.
        viewModel.Settings.SelectedPageIndex = 0;
        await ProgramWindow.PumpUntil(() => !settings.GetLogicalDescendants().OfType<OutputGraphPanel>().Any());
        window.OpenSettingsWindow(graph);

        Assert.Same(program, (await BusBox(streaming)).SelectedItem);
        Assert.Same(track1, (await BusBox(recording)).SelectedItem);
        // The streaming output's choice is stored as the bus Id on its RtmpOutputConfig.
        Assert.Equal(program.Id, ((RtmpOutputConfig)streaming.Config).AudioBusId);
        // Leaving and reopening the page must not write the bus choices back as a change.
        Assert.False(document.IsDirty);

        // Adding a bus refills the list; the box still shows its bus.
        var recordingBox = await BusBox(recording);
        // The option count is taken before a bus is added, so the wait below can see the list grow
        // by one.
        var count = graph.AudioBusOptions.Count;
        // The routing editor is disposable and is disposed when the test ends.
        using var routing = viewModel.AudioMixerVm.CreateRoutingEditor();
        routing.AddBusCommand.Execute(null);
        await ProgramWindow.PumpUntil(() => graph.AudioBusOptions.Count == count + 1);
        // The refilled list is searched again by name, so the box must show the Track 1 entry that
        // is in the current list.
        Assert.Same(graph.AudioBusOptions.Single(bus => bus.Name == "Track 1"), recordingBox.SelectedItem);
    });

    [AvaloniaFact]
    public Task AWebRtcSourceAsksTheSessionServerAndShowsItsRefusal() => WithWebRtcSessionServer(async server =>
    {
        // The listener waits for its one connection before the program starts, so the source's
        // session request is answered with 403 Forbidden.
        var request = AnswerOnceAsync(server);
        await ProgramWindow.RunAsync(async (window, viewModel) =>
        {
            var source = AddToCurrentScene(window, viewModel, ElementType.WebRtcSource);
            var properties = source.GetProperties<WebRtcSourceProperties>();
            await ProgramWindow.PumpUntil(() => properties.RuntimeState == WebRtcRuntimeState.Failed);

            // The request line is the method and path followed by a space and the HTTP version, so
            // the path must end exactly after "sessions".
            Assert.StartsWith($"POST /api/v1/sources/{properties.SourceId}/sessions ", await request);
            Assert.Contains("403", properties.RuntimeError);
            // A refused session request leaves no session id on the source.
            Assert.Null(properties.RuntimeSessionId);
        });
    });

    [AvaloniaFact]
    public Task AWebRtcSourceWhoseSessionServerAnswersStaysOnTheCanvasAndAsksForItsToken() => WithWebRtcSessionServer(async server =>
    {
        // The first connection gets session s1 and the second, the token request, is refused.
        var requests = AnswerSessionThenRefuseTokenAsync(server);
        await ProgramWindow.RunAsync(async (window, viewModel) =>
        {
            var source = AddToCurrentScene(window, viewModel, ElementType.WebRtcSource);
            var properties = source.GetProperties<WebRtcSourceProperties>();
            // The canvas draws the receiver's pairing frame while the token is asked for.
            await ProgramWindow.PumpUntil(() => properties.RuntimeState == WebRtcRuntimeState.Failed);

            // Index 1 is the second request, the subscriber-token request for the s1 session taken
            // from the first answer.
            Assert.Equal("POST /api/v1/sessions/s1/subscriber-token HTTP/1.1", (await requests)[1]);
            Assert.Equal("s1", properties.RuntimeSessionId);
            Assert.Contains("403", properties.RuntimeError);
            // The failed token request must not remove the source from the current scene's
            // elements.
            Assert.Contains(source, window.GetLogicalDescendants().OfType<SceneNavigator>().Single().GetCurrentSceneCanvas()!.Scene!.Elements);
        });
    });

    [AvaloniaFact]
    public Task ASavedDocumentWithTwoWebRtcSourcesReopensUnchangedOnceItsSessionsAnswer() => WithWebRtcSessionServer(async server =>
    {
        // Every request gets the session: the subscriber-token request then fails, as the session server has no token.
        _ = Task.Run(async () => { while (true) await AnswerOnceAsync(server, "{\"sessionId\":\"s1\",\"expiresAt\":\"2030-01-01T00:00:00Z\",\"deviceUrl\":\"https://device.example/s1\"}"); });
        // A Guid in "N" format gives each run its own file name in the temporary folder.
        var path = Path.Combine(Path.GetTempPath(), $"callavia-webrtc-{Guid.NewGuid():N}.vlsp");
        try
        {
            await ProgramWindow.RunAsync(async (window, viewModel) =>
            {
                var cancellation = TestContext.Current.CancellationToken;
                // A new document is created next to the one the window opened at start; it is this
                // one that is saved, closed and reopened.
                var document = await viewModel.Workspace.NewAsync(cancellation);
                var added = new[] { AddToCurrentScene(window, viewModel, ElementType.WebRtcSource), AddToCurrentScene(window, viewModel, ElementType.WebRtcSource) };
                // Saving only after both sources reach Failed means both session answers have
                // arrived by then.
                await ProgramWindow.PumpUntil(() => added.All(element => element.GetProperties<WebRtcSourceProperties>().RuntimeState == WebRtcRuntimeState.Failed));
                Assert.True(await viewModel.Workspace.SaveAsAsync(document, path, cancellation));
                Assert.True(await viewModel.Workspace.CloseAsync(document, cancellation));

                var reopened = await viewModel.Workspace.OpenAsync(path, cancellation);
                // Collects the WebRTC properties of every element in every scene of the reopened
                // project.
                var sources = reopened.Project.Scenes.SelectMany(scene => scene.Elements).Select(element => element.GetProperties<WebRtcSourceProperties>()).ToList();
                await ProgramWindow.PumpUntil(() => sources.All(properties => properties.RuntimeState == WebRtcRuntimeState.Failed));

                // Each source takes its pairing URL from the deviceUrl field of the session
                // answer.
                Assert.Equal(2, sources.Count(properties => properties.RuntimePairingUrl == "https://device.example/s1"));
                // Receiving the session answers after reopening must not mark the document dirty.
                Assert.False(reopened.IsDirty);
            });
        }
        finally
        {
            // File.Delete does not throw when the file does not exist, so this is harmless when
            // the test stops before saving.
            File.Delete(path);
        }
    });

    /// <summary>
    /// Listens on loopback port 0, so the system picks a free port, and points the WebRTC session
    /// client at it for the length of run. The previous environment value is restored even when run
    /// throws, and the using disposes the listener.
    /// </summary>
    private static async Task WithWebRtcSessionServer(Func<TcpListener, Task> run)
    {
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var previous = Environment.GetEnvironmentVariable(WebRtcSessionClient.BaseUrlEnvironmentVariable);
        // The chosen port is only known after Start, from LocalEndpoint.
        Environment.SetEnvironmentVariable(WebRtcSessionClient.BaseUrlEnvironmentVariable, $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/");
        try
        {
            await run(server);
        }
        finally
        {
            // When the variable was unset before, previous is null, and setting null removes the
            // variable again.
            Environment.SetEnvironmentVariable(WebRtcSessionClient.BaseUrlEnvironmentVariable, previous);
        }
    }

    [AvaloniaFact]
    public Task TheCameraPanelShowsTheDeviceListAndTheAiEffects() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        // Selecting the new element is what shows its properties panel.
        viewModel.Selection.SelectedElements = [AddToCurrentScene(window, viewModel, ElementType.Camera)];
        // More than one CameraSettingsPanel can be in the tree, so the test waits for a visible
        // one and uses it.
        await ProgramWindow.PumpUntil(() => window.GetLogicalDescendants().OfType<CameraSettingsPanel>().Any(panel => panel.IsVisible));
        var panel = window.GetLogicalDescendants().OfType<CameraSettingsPanel>().First(panel => panel.IsVisible);
        var camera = Assert.IsType<CameraSettingsViewModel>(panel.DataContext);

        // The device combo box shows the view model's own Cameras collection, not a copy.
        Assert.Same(camera.Cameras, panel.GetLogicalDescendants().OfType<ComboBox>().Single(box => box.Name == "CameraDeviceInput").ItemsSource);
        // The first of the effect switches: AI background removal.
        panel.GetLogicalDescendants().OfType<CheckBox>().First().IsChecked = true;
        // The check box's binding sets the flag on the view model's Effects.
        Assert.True(camera.Effects.EnableAiBackgroundRemoval);
    });

    [AvaloniaFact]
    public Task TheScreenCapturePanelShowsThatSelectionIsUnavailable() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        viewModel.Selection.SelectedElements = [AddToCurrentScene(window, viewModel, ElementType.ScreenCapture)];
        await ProgramWindow.PumpUntil(() => window.GetLogicalDescendants().OfType<ScreenCapturePropertiesPanel>().Any());
        var status = window.GetLogicalDescendants().OfType<ScreenCapturePropertiesPanel>().First()
            .GetLogicalDescendants().OfType<TextBlock>().Single(text => text.Name == "DiscoveryStatus");

        // The DiscoveryStatus text must be visible and must equal the
        // ScreenCaptureSelectionUnavailable resource.
        Assert.True(status.IsVisible);
        Assert.Equal(window.FindResource("ScreenCaptureSelectionUnavailable"), status.Text);
    });

    [AvaloniaFact]
    public async Task TheMixerAddsANullSinkFromItsMenuAndItsChannelTakesFaderFilterToggleAndRemoval()
    {
        // TryLoad gives null when no null sink can be loaded, and the assertion then fails the
        // test. Otherwise the using disposes the sink at the end.
        using var sink = EngineMiniAudioTests.PulseNullSink.TryLoad();
        Assert.NotNull(sink);
        await ProgramWindow.RunAsync(async (window, viewModel) =>
        {
            var dock = Find<AudioMixerDock>(window);
            var mixer = (AudioMixerViewModel)dock.DataContext!;
            // The microphone submenu is found by its header, which equals the
            // AudioMixer_AddMicrophone resource.
            var microphones = dock.GetLogicalDescendants().OfType<MenuItem>()
                .Single(item => Equals(item.Header, dock.FindResource("AudioMixer_AddMicrophone")));
            ((MenuItem)microphones.Parent!).IsSubMenuOpen = true;
            microphones.IsSubMenuOpen = true;
            await ProgramWindow.PumpUntil(() => microphones.GetRealizedContainers().Any());
            var monitor = microphones.GetRealizedContainers().OfType<MenuItem>()
                .Single(item => ((AudioDevice)item.DataContext!).Path == $"pulseaudio:{sink!.Name}.monitor");
            monitor.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await ProgramWindow.PumpUntil(() => mixer.Channels.Count == 1);
            var channel = Assert.Single(mixer.Channels);
            await ProgramWindow.PumpUntil(() => dock.GetLogicalDescendants().OfType<Slider>().Any());

            // The dock holds exactly one slider, the new channel's fader; its value reaches the
            // underlying channel's volume as a float.
            dock.GetLogicalDescendants().OfType<Slider>().Single().Value = 0.25;
            Assert.Equal(0.25f, channel.UnderlyingChannel.Volume);

            // Adds one gain filter from code, so the editor opened by the button tagged with the
            // channel has one row to toggle.
            channel.AddGainFilter();
            Find<Button>(window, button => ReferenceEquals(button.Tag, channel)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var editor = window.OwnedWindows.OfType<AudioFilterEditorWindow>().Single();
            // The enable toggle and the row border are looked up in the visual tree rather than
            // the logical one, and the test waits until the toggle is there.
            await ProgramWindow.PumpUntil(() => editor.GetVisualDescendants().OfType<ToggleButton>().Any(toggle => toggle.Classes.Contains("filter-enable")));
            editor.GetVisualDescendants().OfType<ToggleButton>().Single(toggle => toggle.Classes.Contains("filter-enable")).IsChecked = false;
            Assert.False(channel.FilterChain.Single().Enabled);
            // A disabled filter's row carries the "bypassed" class.
            Assert.Contains("bypassed", editor.GetVisualDescendants().OfType<Border>().Single(row => row.Classes.Contains("filter-row")).Classes);
            editor.Close();

            // The remove button is tagged with the channel Id, while the filter editor button is
            // tagged with the channel object; that difference tells the two apart.
            Find<Button>(window, button => Equals(button.Tag, channel.Id)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await ProgramWindow.PumpUntil(() => mixer.Channels.Count == 0);
            Assert.Empty(mixer.Channels);
        });
    }

    [AvaloniaFact]
    public Task TheFilterEditorsGateAndCompressorPresetsAddTheirThresholdsAndRatio() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        var dock = Find<AudioMixerDock>(window);
        var mixer = (AudioMixerViewModel)dock.DataContext!;
        dock.GetLogicalDescendants().OfType<MenuItem>().Single(item => Equals(item.Header, dock.FindResource("AudioMixer_AddSystemAudio")))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await ProgramWindow.PumpUntil(() => mixer.Channels.Count == 1);
        var channel = Assert.Single(mixer.Channels);
        // Waits until the channel's filter button has been drawn before clicking it.
        await ProgramWindow.PumpUntil(() => window.GetLogicalDescendants().OfType<Button>().Any(button => ReferenceEquals(button.Tag, channel)));
        Find<Button>(window, button => ReferenceEquals(button.Tag, channel)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var editor = window.OwnedWindows.OfType<AudioFilterEditorWindow>().Single();
        await ProgramWindow.PumpUntil(() => editor.GetLogicalDescendants().OfType<Button>().Any(button => button.Name == "AddFilterButton"));
        // The Add Filter flyout's top-level items are groups, and their child items are the
        // presets, each carrying its parameters in Tag as comma-separated text.
        var presets = ((MenuFlyout)editor.GetLogicalDescendants().OfType<Button>().Single(button => button.Name == "AddFilterButton").Flyout!)
            .Items.OfType<MenuItem>().SelectMany(item => item.Items.OfType<MenuItem>()).ToList();
        // The gate preset is found by its tag "-20,-30"; the assertions below expect open -20 dB,
        // close -30 dB and a 200 ms hold, which the tag does not give.
        presets.Single(item => Equals(item.Tag, "-20,-30")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // For the compressor preset, the assertions read the tag's first two values as ratio 10
        // and threshold -18 dB.
        presets.Single(item => Equals(item.Tag, "10,-18,6,60,0")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        editor.Close();

        // The chain keeps the filters in the order they were added: the gate first, then the
        // compressor.
        var gate = Assert.IsType<NoiseGateFilter>(channel.FilterChain[0]);
        Assert.Equal((-20f, -30f, 200), (gate.OpenThresholdDb, gate.CloseThresholdDb, gate.HoldTimeMs));
        var compressor = Assert.IsType<CompressorFilter>(channel.FilterChain[1]);
        Assert.Equal((10f, -18f), (compressor.Ratio, compressor.ThresholdDb));
        mixer.RemoveChannel(channel.Id);
    });

    /// <summary>
    /// Creates a new element of the given type through the registry and adds it, through the
    /// project's UndoableOps, to the scene on the navigator's current canvas. It returns the
    /// element so tests can read its properties.
    /// </summary>
    private static SceneElement AddToCurrentScene(MainWindow window, MainViewModel viewModel, ElementType type)
    {
        var canvas = window.GetLogicalDescendants().OfType<SceneNavigator>().Single().GetCurrentSceneCanvas()!;
        var element = ElementTypeRegistry.Instance.CreateNewElement(type, new Rect2D(100, 100, 640, 360))!;
        viewModel.Project.UndoableOps.AddElement(canvas.Scene!, element);
        return element;
    }

    /// <summary>
    /// The two answers are awaited in turn, so the first connection gets the session JSON and the
    /// second is refused. The request lines are returned in that order.
    /// </summary>
    private static async Task<string[]> AnswerSessionThenRefuseTokenAsync(TcpListener server) =>
    [
        await AnswerOnceAsync(server, "{\"sessionId\":\"s1\",\"expiresAt\":\"2030-01-01T00:00:00Z\",\"deviceUrl\":\"https://device.example/s1\"}"),
        await AnswerOnceAsync(server),
    ];

    // Reads one request line and answers it with the JSON given, or refuses the request, as a session
    // server that turns the source away.
    private static async Task<string> AnswerOnceAsync(TcpListener server, string? json = null)
    {
        // Accepts one connection and reads its request line. It skips the headers up to the first
        // empty line, or up to the end of the stream, and leaves any body unread. json must be
        // ASCII, because Content-Length is its character count. Connection: close and the disposal
        // of the client end the exchange.
        using var client = await server.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream);
        // A connection that closes before sending a line yields an empty request line.
        var requestLine = await reader.ReadLineAsync() ?? "";
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
        await stream.WriteAsync(Encoding.UTF8.GetBytes(json is null ? "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
            : $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {json.Length}\r\nConnection: close\r\n\r\n{json}"));
        return requestLine;
    }
}
