/*
 * Exercises the domain layer: project archives saved and reopened through ProjectArchiveService,
 * motion decks and theme slides compiled into scenes, animated opacity resolved by phase and time,
 * touch points mapped through a calibration grid, and output and audio settings carried through
 * the project serializer. ProjectArchiveTests gives each test its own temporary root, which holds
 * the source files, the saved archive and the folder it is extracted to. The other classes keep no
 * state between tests and build their inputs inline.
 */
using System.IO.Compression;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Filters;
using CallaVia.Studio.Domain.Input;
using CallaVia.Studio.Domain.Output;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Services;
using CallaVia.Studio.Domain.Slides.Motion;
using Xunit;

namespace CallaVia.Studio.Tests.Domain;

public sealed class ProjectArchiveTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh root, and Dispose
    /// deletes it with everything saved or extracted under it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("callavia-domain-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Geometry is fixed at 10,20 and 300×200, so only the id, type and property bag differ between
    /// the elements the tests build.
    /// </summary>
    private static SceneElementDto Element(string id, string type, Dictionary<string, object?> properties) => new()
    {
        Id = id, Type = type, X = 10, Y = 20, Width = 300, Height = 200, ZIndex = 0, Rotation = 0, Properties = properties,
    };

    /// <summary>
    /// Each scene holds exactly one element, and its title repeats its id; the canvas size is
    /// stored as doubles under "width" and "height".
    /// </summary>
    private static SceneDto Scene(string id, SceneElementDto element) => new()
    {
        Id = id, Title = id, Elements = [element], Properties = new() { ["width"] = 1920d, ["height"] = 1080d },
    };

    [Fact]
    public async Task Project_with_text_and_image_round_trips_through_a_vlsp_archive()
    {
        // These bytes are arbitrary; they only need to come back unchanged when compared at the
        // end of the test.
        var imageBytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4 };
        var imagePath = Path.Combine(_root, "photo.png");
        await File.WriteAllBytesAsync(imagePath, imageBytes);
        var project = new ProjectDto
        {
            Title = "Deck",
            Scenes =
            [
                Scene("scene-1", Element("text-1", "Text", new() { ["text"] = "Hello" })),
                Scene("scene-2", Element("image-1", "Image", new() { ["imagePath"] = imagePath })),
            ],
        };
        var service = new ProjectArchiveService(new ProjectSerializer());
        var archive = Path.Combine(_root, "deck.vlsp");

        // The image sits under _root, which is also the base folder passed here.
        await service.SaveAsync(archive, project, _root);
        // LoadAsync returns the project and the folder it extracted into, and the stored image
        // path is resolved against that folder below.
        var (loaded, extracted) = await service.LoadAsync(archive, Path.Combine(_root, "open"));

        Assert.Equal(["scene-1", "scene-2"], loaded.Scenes.Select(scene => scene.Id));
        var text = Assert.Single(loaded.Scenes[0].Elements);
        Assert.Equal(("text-1", "Text", "Hello"), (text.Id, text.Type, text.Properties["text"]?.ToString()));
        var image = Assert.Single(loaded.Scenes[1].Elements);
        var storedPath = image.Properties["imagePath"]?.ToString();
        Assert.NotNull(storedPath);
        // The saved image path must have been rewritten to a relative one, so joining it to the
        // extraction folder has to give back the original bytes.
        Assert.False(Path.IsPathRooted(storedPath));
        Assert.Equal(imageBytes, await File.ReadAllBytesAsync(Path.Combine(extracted, storedPath)));
    }

    [Fact]
    public async Task Gltf_missing_a_texture_outside_its_folder_reopens_after_save()
    {
        // The model lives in a models subfolder, and its only texture URI climbs out of that
        // folder to a file that is never created.
        var model = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "models")).FullName, "m.gltf");
        await File.WriteAllTextAsync(model, """{"images":[{"uri":"../tex/gone.png"}]}""");
        var element = Element("model-1", "Model3D", new());
        // The model is attached as a Mesh3D resource on the element, not through its property bag.
        element.Resource = new(CallaVia.Studio.Domain.Resources.ResourceType.Mesh3D, model);
        var service = new ProjectArchiveService(new ProjectSerializer());
        var archive = Path.Combine(_root, "model.vlsp");

        await service.SaveAsync(archive, new ProjectDto { Title = "m", Scenes = [Scene("scene-1", element)] }, _root);
        var (loaded, _) = await service.LoadAsync(archive, Path.Combine(_root, "open"));

        // Save and load both complete despite the missing texture, and the reopened resource ends
        // in "model.gltf" instead of the source name "m.gltf".
        Assert.EndsWith("model.gltf", loaded.Scenes[0].Elements[0].Resource?.Path);
    }

    /// <summary>
    /// Builds a zip by hand rather than through ProjectArchiveService, so a test can add entry
    /// names the service would never write; project.json holds an empty project titled "x", and
    /// each extra entry contains "boom".
    /// </summary>
    private async Task<string> WriteArchive(string name, params string[] extraEntries)
    {
        var archive = Path.Combine(_root, name);
        // The archive's directory is written when this zip is disposed as the method returns, so
        // callers get a finished file.
        using var zip = ZipFile.Open(archive, ZipArchiveMode.Create);
        var json = new ProjectSerializer().SerializeToJson(new ProjectDto { Title = "x" });
        // A zip opened in Create mode allows only one open entry stream, so each writer is
        // disposed before the next entry is created.
        using (var writer = new StreamWriter(zip.CreateEntry("project.json").Open()))
            await writer.WriteAsync(json);
        foreach (var entry in extraEntries)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            await writer.WriteAsync("boom");
        }
        return archive;
    }

    [Fact]
    public void A_relative_resource_in_the_project_folder_is_counted()
    {
        // A one-byte file at _root lets the relative name "bg.png" resolve once it is joined to
        // ResourceBasePath.
        File.WriteAllBytes(Path.Combine(_root, "bg.png"), [1]);
        var scene = new CallaVia.Studio.Domain.Project.Scene();
        scene.Metadata.BackgroundResource = CallaVia.Studio.Domain.Resources.ResourceReference.Image("bg.png");
        var project = new CallaVia.Studio.Domain.Project.Project { ResourceBasePath = _root };
        project.AddSlides([scene]);

        // A count of one shows the relative background reference was resolved against
        // ResourceBasePath and counted.
        Assert.Equal(1, CallaVia.Studio.Domain.Project.ProjectExtensions.GetResourceCount(project));
    }

    [Fact]
    public async Task Archive_entry_escaping_its_root_is_refused()
    {
        var service = new ProjectArchiveService(new ProjectSerializer());
        // A clean hand-built archive loads first, showing WriteArchive's format is accepted, so
        // the later failure comes from the entry name alone.
        var (plain, _) = await service.LoadAsync(await WriteArchive("plain.vlsp"), Path.Combine(_root, "plain"));
        Assert.Equal("x", plain.Title);

        // The extra entry name points one folder above the extraction folder.
        var evil = await WriteArchive("evil.vlsp", "../escaped.txt");

        // Any exception type is accepted here, and the next check confirms nothing was written
        // into _root beside "open".
        await Assert.ThrowsAnyAsync<Exception>(() => service.LoadAsync(evil, Path.Combine(_root, "open")));
        Assert.False(File.Exists(Path.Combine(_root, "escaped.txt")));
    }
}

public sealed class MotionDeckTests
{
    /// <summary>
    /// A minimal valid deck with schema version 2.0, one 2 s slide, no elements, no tracks and a
    /// cut transition.
    /// </summary>
    private const string Deck = """
        {"schemaVersion":"2.0",
         "deck":{"id":"deck","title":"Deck","locale":"en","canvas":{"width":1920,"height":1080,"fps":30}},
         "assets":[],
         "slides":[{"id":"s1","title":"One","durationMs":2000,"background":"#FFFFFFFF",
           "composition":{"mode":"freeform","elements":[]},
           "timeline":{"playbackMode":"automatic","tracks":[]},
           "transition":{"type":"cut","durationMs":0}}]}
        """;

    [Fact]
    public void Small_deck_compiles_to_scenes()
    {
        // A valid deck gives no findings and one scene for its one slide.
        var result = MotionDeckCompiler.Compile(Deck);

        Assert.Empty(result.Findings);
        Assert.Single(result.Scenes);
    }

    [Fact]
    public void Brutalist_theme_slides_cut_in_at_once_without_a_zoom()
    {
        var theme = CallaVia.Studio.Domain.Slides.Registry.ThemeRegistry.TryGet("brutalist-construction")!;
        var spec = new CallaVia.Studio.Domain.Slides.SlideSpec("B01_Manifesto", "concrete-orange", "Build",
            System.Collections.Immutable.ImmutableDictionary<string, string>.Empty.Add("stamp", "ISSUE 01").Add("declaration", "BUILD NOW"));

        // One spec on a 1920×1080 canvas must yield exactly one scene.
        var scene = Assert.Single(CallaVia.Studio.Domain.Slides.Generation.SlideGeneratorService.TranslateAndValidate([spec], theme, new(1920, 1080)));

        Assert.NotEmpty(scene.AnimationStore.Entries);
        // Every entry must have no keyframes and zero delay, so nothing zooms or starts late; the
        // tuple checks both in one assertion.
        Assert.All(scene.AnimationStore.Entries, entry => Assert.Equal((false, TimeSpan.Zero), (entry.HasAnyKeyFrames, entry.Delay)));
    }

    [Fact]
    public void Invalid_deck_returns_its_error()
    {
        // Only the schema version changes, and the result then carries findings and no scenes.
        var result = MotionDeckCompiler.Compile(Deck.Replace("\"2.0\"", "\"9.9\""));

        Assert.Empty(result.Scenes);
        Assert.NotEmpty(result.Findings);
    }
}

public sealed class AnimationScheduleTests
{
    /// <summary>
    /// Each entry's Kind is used as its phase key when the schedule is built.
    /// </summary>
    private static AnimationSchedule Schedule(params AnimationEntry[] entries) =>
        AnimationSchedule.Build(entries, entry => entry.Kind);

    /// <summary>
    /// Reads the resolved "Opacity" of one element at a given millisecond in a phase; authored is
    /// the value returned when no animation applies, defaulting to 1.
    /// </summary>
    private static float OpacityAt(AnimationSchedule schedule, string elementId, AnimationPhase phase, double ms, float authored = 1f) =>
        AnimatedValueResolver.GetById(elementId, phase, "Opacity", authored, TimeSpan.FromMilliseconds(ms), schedule);

    [Fact]
    public void Keyframed_opacity_is_interpolated_at_a_time()
    {
        var entry = new AnimationEntry("el", "custom", AnimationPresetKind.Entry, TimeSpan.FromSeconds(1));
        var timeline = entry.GetOrCreateTimeline<float>("Opacity");
        timeline.Add(new KeyFrame<float>(TimeSpan.Zero, 0f, BuiltInEasing.Linear));
        timeline.Add(new KeyFrame<float>(TimeSpan.FromSeconds(1), 1f, BuiltInEasing.Linear));

        // With linear keys 0 at 0 s and 1 at 1 s, 250 ms gives 0 + (1 − 0) × 0.25 = 0.25, compared
        // to three decimals.
        Assert.Equal(0.25f, OpacityAt(Schedule(entry), "el", AnimationPhase.Entry, 250), 3);
    }

    [Fact]
    public void Fade_in_preset_hides_before_its_delay_and_reaches_the_element_opacity()
    {
        var element = new SceneElement("el", ElementType.Text, new Rect2D(0, 0, 100, 50), new TextProperties()) { Opacity = 0.8f };
        // A 1 s entry with a second 1 s value; at 500 ms the element is still hidden, and 1999 ms
        // is 1 ms before the 2 s end.
        var entry = new AnimationEntry("el", "fade.in", AnimationPresetKind.Entry, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        // The preset's keyframes are written into the entry using the element, whose opacity of
        // 0.8 becomes the end value.
        PresetMaterializer.Apply(entry, new FadeInPreset(), element);
        var schedule = Schedule(entry);

        Assert.Equal(0f, OpacityAt(schedule, "el", AnimationPhase.Entry, 500, 0.8f), 3);
        // Two decimals are enough here, since 1 ms of the fade is still left at 1999 ms.
        Assert.Equal(0.8f, OpacityAt(schedule, "el", AnimationPhase.Entry, 1999, 0.8f), 2);
    }

    [Fact]
    public void Exit_entries_act_only_in_the_exit_phase_and_hold_their_end()
    {
        var element = new SceneElement("el", ElementType.Text, new Rect2D(0, 0, 100, 50), new TextProperties());
        var entry = new AnimationEntry("el", "fade.out", AnimationPresetKind.Exit, TimeSpan.FromSeconds(1));
        PresetMaterializer.Apply(entry, new FadeOutPreset(), element);
        var schedule = Schedule(entry);

        // At 5000 ms, long after the 1 s fade, the Entry phase ignores the exit entry and returns
        // the authored 1, while the Exit phase holds the final 0.
        Assert.Equal(1f, OpacityAt(schedule, "el", AnimationPhase.Entry, 5000), 3);
        Assert.Equal(0f, OpacityAt(schedule, "el", AnimationPhase.Exit, 5000), 3);
    }

    [Fact]
    public void Export_phase_returns_the_authored_value()
    {
        var entry = new AnimationEntry("el", "custom", AnimationPresetKind.Entry, TimeSpan.FromSeconds(1));
        entry.GetOrCreateTimeline<float>("Opacity").Add(new KeyFrame<float>(TimeSpan.Zero, 0f, BuiltInEasing.Linear));

        // A keyframe of 0 at time zero still gives the authored 1 in the Export phase.
        Assert.Equal(1f, OpacityAt(Schedule(entry), "el", AnimationPhase.Export, 0));
    }
}

public sealed class TouchCalibrationTests
{
    [Fact]
    public void Point_is_mapped_through_the_calibration_grid()
    {
        // The panel reports every touch 10 px right and 20 px low of the target.
        Point2D[] expected = [new(0, 0), new(100, 0), new(0, 100), new(100, 100)];
        // Each touched point is its expected point shifted by +10, +20.
        var touched = expected.Select(p => new Point2D(p.X + 10, p.Y + 20)).ToArray();
        var grid = new TouchCalibrationGrid();
        // The four samples form a 2×2 grid of corners.
        grid.Compute(2, 2, expected, touched);

        // Removing the offset gives 60 − 10 = 50 and 70 − 20 = 50, checked to six decimals.
        var mapped = grid.Transform(new Point2D(60, 70));

        Assert.Equal(50, mapped.X, 6);
        Assert.Equal(50, mapped.Y, 6);
    }

    [Fact]
    public void A_touch_just_outside_a_mirrored_grid_maps_just_outside_it()
    {
        // The panel reports Y upside down, and its lower right corner lies 10 px further out.
        Point2D[] expected = [new(0, 0), new(100, 0), new(0, 100), new(100, 100)];
        // Touched Y runs upside down, and the corner expected at 100,100 is reported at 110,−10
        // instead of 100,0.
        Point2D[] touched = [new(0, 100), new(100, 100), new(0, 0), new(110, -10)];
        var grid = new TouchCalibrationGrid();
        grid.Compute(2, 2, expected, touched);

        // The touched edge at y = 0 maps to expected y = 100, so a touch 20 px past that edge must
        // land beyond 100, at 114.85, instead of being clamped to the grid.
        var mapped = grid.Transform(new Point2D(50, -20));

        Assert.Equal(44.85, mapped.X, 2);
        Assert.Equal(114.85, mapped.Y, 2);
    }
}

public sealed class OutputAndAudioPersistenceTests
{
    [Fact]
    public void Assigning_the_same_stream_address_keeps_an_unresolved_key_reference()
    {
        // As reopened from a file whose key-vault entry could not be read: the stored address and
        // the entry's id only.
        var rtmp = new RtmpOutputConfig { Url = "rtmp://127.0.0.1:1935", StreamingSecretId = "vault-id" };

        // Assigning the unchanged value runs the Url setter, and neither the secret id nor the
        // unresolved flag may change.
        rtmp.Url = rtmp.Url;

        Assert.Equal(("vault-id", true), (rtmp.StreamingSecretId, rtmp.HasUnresolvedSecretReference));
    }

    [Fact]
    public void Output_graph_and_audio_routing_save_and_load_with_the_project()
    {
        var project = new CallaVia.Studio.Domain.Project.Project();
        var graph = new OutputGraph();
        var scene = graph.AddScene("Main");
        var encoder = graph.AddEncoder(new EncoderNodeConfig(), "H264");
        // A successful Connect returns non-null, and this scene-to-encoder link is the single edge
        // checked after the round trip.
        Assert.NotNull(graph.Connect(scene.Id, OutputPortNames.Out, encoder.Id, OutputPortNames.In));
        project.OutputGraph = graph;
        var routing = AudioRoutingConfiguration.CreateDefault();
        project.AudioRouting = routing;
        var serializer = new ProjectSerializer();

        // The project goes through JSON text and back, and the graph is then rebuilt from the
        // loaded DTO.
        var loaded = serializer.DeserializeFromJson(serializer.SerializeToJson(project));
        var graphBack = OutputGraph.FromDto(loaded.OutputGraph!);

        // Sorting the names and reversing them gives "Main" before "H264" whatever order the nodes
        // come back in.
        Assert.Equal(["Main", "H264"], graphBack.Nodes.Select(node => node.Name).Order().Reverse());
        Assert.Single(graphBack.Edges);
        // Bus ids must match in the same order as the default routing.
        Assert.Equal(routing.Buses.Select(bus => bus.Id), loaded.AudioRouting!.Buses.Select(bus => bus.Id));
    }

    [Fact]
    public void Replaying_an_audio_filter_chain_with_equal_nested_settings_is_no_change()
    {
        // Each call builds new list and dictionary objects, so "no change" needs the nested
        // settings compared by content, not by reference.
        static FilterConfig Eq(double low) => new("eq", "EQ", settings: new()
        {
            ["bands"] = new List<object> { 1.0, 2.0 },
            ["shelf"] = new Dictionary<string, object> { ["low"] = new List<object> { low } },
        });
        var element = new SceneElement("clip", ElementType.Audio, new Rect2D(0, 0, 10, 10), new MediaProperties());
        // The first filter set is applied before subscribing, so its change is not counted.
        element.ReplaceAudioFilters([Eq(0.5)]);
        var changes = 0;
        element.ElementChanged += (_, _) => changes++;

        element.ReplaceAudioFilters([Eq(0.5)]);
        Assert.Equal(0, changes);
        // The only difference is 0.7 inside the nested shelf list, and that alone raises one
        // change.
        element.ReplaceAudioFilters([Eq(0.7)]);
        Assert.Equal(1, changes);
    }
}
