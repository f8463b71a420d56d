/*
 * Tests that Alice voice commands reach the studio through the command registry and its
 * slide-control and recording-control handlers. RecordingDispatcher stands in for the studio: it
 * reports a fixed snapshot, records each binding's ActionId and returns one preset result.
 * Provider resolves only the dispatcher type and returns null for every other service type. The
 * tests check the mapping from slot values to studio actions, the error codes and when nothing is
 * dispatched.
 */
using System.Text.Json;
using CallaVia.Studio.Alice;
using CallaVia.Studio.Services.Alice;
using CallaVia.Studio.Services.StreamDeck;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class AliceCommandTests
{
    /// <summary>
    /// SnapshotChanged ignores subscribers, so the handlers can only see the state through
    /// CurrentSnapshot.
    /// </summary>
    private sealed class RecordingDispatcher(StudioControlSnapshot snapshot, StudioCommandResult answer) : IStudioCommandDispatcher
    {
        public List<string> ActionIds { get; } = [];
        public StudioControlSnapshot CurrentSnapshot => snapshot;
        public event EventHandler<StudioControlSnapshot>? SnapshotChanged { add { } remove { } }

        public ValueTask<StudioCommandResult> ExecuteAsync(StreamDeckKeyBinding binding, CancellationToken cancellationToken = default)
        {
            ActionIds.Add(binding.ActionId);
            return ValueTask.FromResult(answer);
        }
    }

    private sealed class Provider(IStudioCommandDispatcher dispatcher) : IServiceProvider
    {
        public object? GetService(Type serviceType) => serviceType == typeof(IStudioCommandDispatcher) ? dispatcher : null;
    }

    private static AliceCommandRegistry Registry(IStudioCommandDispatcher dispatcher)
    {
        var services = new Provider(dispatcher);
        // Each call builds a fresh registry over the same dispatcher, so actions recorded across
        // registries add up in one list.
        return new AliceCommandRegistry([new SlideControlAliceCommandHandler(services), new RecordingControlAliceCommandHandler(services)]);
    }

    private static JsonElement Slots(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public async Task SlideCommandGoesThroughTheStudioDispatcherAndKeepsItsRefusal()
    {
        var dispatcher = new RecordingDispatcher(StudioControlSnapshot.Detached,
            StudioCommandResult.Rejected("slide.boundary", "Достигнута граница презентации."));

        // The Russian action word resolves to NextSlide; the dispatcher then refuses the call with
        // the preset boundary rejection.
        var result = await Registry(dispatcher).ExecuteAsync("slide.control", Slots("""{"action":"Дальше"}"""), TestContext.Current.CancellationToken);
        var unknown = await Registry(dispatcher).ExecuteAsync("slide.control", Slots("""{"action":"sideways"}"""), TestContext.Current.CancellationToken);

        // Only one action is recorded: the unknown "sideways" action is refused before anything
        // reaches the dispatcher.
        Assert.Equal([StreamDeckActionIds.NextSlide], dispatcher.ActionIds);
        // The dispatcher's "slide.boundary" code comes back upper-cased with underscores as
        // SLIDE_BOUNDARY, and Ok stays false.
        Assert.Equal((false, "SLIDE_BOUNDARY"), (result.Ok, result.ErrorCode));
        Assert.Equal("INVALID_SLOTS", unknown.ErrorCode);
    }

    [Fact]
    public async Task RecordingToggleRunsOnlyWhenTheStateDiffers()
    {
        // The snapshot already reports recording, so "start" must succeed without dispatching,
        // while the Russian stop word must toggle.
        var recording = new RecordingDispatcher(StudioControlSnapshot.Detached with { IsRecording = true }, StudioCommandResult.Success());
        var registry = Registry(recording);
        var token = TestContext.Current.CancellationToken;

        var start = await registry.ExecuteAsync("recording.control", Slots("""{"action":"start"}"""), token);
        var stop = await registry.ExecuteAsync("recording.control", Slots("""{"action":"останови"}"""), token);

        Assert.True(start.Ok);
        Assert.True(stop.Ok);
        // A single ToggleRecording shows that only the command that changes the state reached the
        // dispatcher.
        Assert.Equal([StreamDeckActionIds.ToggleRecording], recording.ActionIds);
    }
}
