/*
 * These tests cover Stream Deck profiles from several sides. Assigning a profile to
 * StreamDeckSettings normalises it into a layout the validator accepts, and it replaces a retired
 * built-in profile while keeping the old one as PreviousProfile. The profile store round-trips a
 * file and rejects unknown action ids with a coded exception. The broker server reads JSON
 * requests, one per line, from standard input and writes one JSON reply per request to standard
 * output, here with no device attached.
 */
using System.Text.Json;
using CallaVia.Studio.Services.StreamDeck;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class StreamDeckTests
{
    [Fact]
    public void AssignedProfileIsNormalisedIntoAValidLayout()
    {
        var profile = StreamDeckProfileFactory.CreateCallaViaDefault();
        // A non-built-in id is expected to survive normalisation unchanged.
        profile.ProfileId = "user.profile";
        // Moving key 0 to index 3 and swapping keys 4 and 9 puts the back key and the two keys
        // with arguments out of place, and normalisation is expected to restore them.
        var draw = profile.Pages.Single(page => page.Id == "draw").Keys;
        var back = draw[0];
        draw.RemoveAt(0);
        draw.Insert(3, back);
        (draw[4], draw[9]) = (draw[9], draw[4]);
        var scene = profile.Pages.Single(page => page.Id == "scene").Keys;
        // Normalisation maps this action id to the teleprompter projection toggle.
        scene[2].ActionId = "callavia.teleprompter.window.toggle";
        // Clearing keys 6 and 7 leaves no Android TV power actions on the page, and normalisation
        // is expected to bring both back.
        scene[6] = new StreamDeckKeyBinding { ActionId = StreamDeckActionIds.None };
        scene[7] = new StreamDeckKeyBinding { ActionId = StreamDeckActionIds.None };
        // This confirms the edits make the profile invalid before the settings ever see it.
        Assert.NotEmpty(StreamDeckProfileValidator.Validate(profile));

        // Normalisation happens when Profile is assigned, so reading it back returns the
        // normalised profile.
        var settings = new StreamDeckSettings { Profile = profile };

        var normalised = settings.Profile;
        Assert.Equal("user.profile", normalised.ProfileId);
        Assert.Empty(StreamDeckProfileValidator.Validate(normalised));
        var drawKeys = normalised.Pages.Single(page => page.Id == "draw").Keys;
        Assert.Equal(StreamDeckActionIds.NavigateBack, drawKeys[0].ActionId);
        Assert.Equal("1", drawKeys[4].Argument);
        Assert.Equal("-1", drawKeys[9].Argument);
        var sceneKeys = normalised.Pages.Single(page => page.Id == "scene").Keys;
        Assert.Equal(StreamDeckActionIds.ToggleTeleprompterProjection, sceneKeys[2].ActionId);
        Assert.Contains(sceneKeys, key => key.ActionId == StreamDeckActionIds.AndroidTvPowerOn);
        Assert.Contains(sceneKeys, key => key.ActionId == StreamDeckActionIds.AndroidTvPowerOff);
    }

    [Fact]
    public void RetiredBuiltInProfileIsReplacedAndKept()
    {
        var retired = StreamDeckProfileFactory.CreateCallaViaDefault();
        // An id in the built-in form that the settings treat as retired.
        retired.ProfileId = "callavia.default.v20";

        var settings = new StreamDeckSettings { Profile = retired };

        Assert.Equal(StreamDeckProfileFactory.CreateCallaViaDefault().ProfileId, settings.Profile.ProfileId);
        Assert.Equal("callavia.default.v20", settings.PreviousProfile?.ProfileId);
    }

    [Fact]
    public void ProfileFileRoundTripsAndRejectsUnknownActions()
    {
        string path = Path.Combine(Path.GetTempPath(), $"streamdeck-{Guid.NewGuid():N}.json");
        try
        {
            var store = new StreamDeckProfileStore();
            var profile = StreamDeckProfileFactory.CreateCallaViaDefault();
            // GetAwaiter().GetResult() blocks in this synchronous test and rethrows the original
            // exception rather than an AggregateException, which Assert.Throws relies on below.
            store.SaveAsync(path, profile, TestContext.Current.CancellationToken).GetAwaiter().GetResult();
            var loaded = store.LoadAsync(path, TestContext.Current.CancellationToken).GetAwaiter().GetResult();
            Assert.Equal(profile.Pages.Select(page => page.Id), loaded.Pages.Select(page => page.Id));

            // Replacing a known action id in the saved JSON with an unknown one makes the next
            // load fail with the code streamdeck.profile.invalid.
            File.WriteAllText(path, File.ReadAllText(path).Replace("callavia.selection.pin", "callavia.unknown.action"));
            var error = Assert.Throws<StreamDeckProfileException>(() => store.LoadAsync(path, TestContext.Current.CancellationToken).GetAwaiter().GetResult());
            Assert.Equal("streamdeck.profile.invalid", error.Code);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void BrokerAnswersJsonLinesWithoutDevices()
    {
        // Four requests, one per line, with a trailing newline after the last one, and the open
        // request names a device path where no device is present.
        var input = new StringReader(string.Join('\n',
            """{"id":1,"operation":"enumerate"}""",
            """{"id":2,"operation":"set-brightness","value":50}""",
            """{"id":3,"operation":"open","device":{"devicePath":"/dev/hidraw9","modelName":"Stream Deck MK.2","vendorId":4057,"productId":128,"keyCount":15,"columnCount":5,"rowCount":3,"keySize":72}}""",
            """{"id":4,"operation":"shutdown"}""") + "\n");
        var output = new StringWriter();
        // The console streams are saved here and restored in the finally block, so the redirection
        // does not reach other tests.
        TextReader previousIn = Console.In;
        TextWriter previousOut = Console.Out, previousError = Console.Error;
        int exitCode;
        try
        {
            Console.SetIn(input);
            Console.SetOut(output);
            Console.SetError(TextWriter.Null);
            // The test's own process is passed as the broker's parent process.
            exitCode = StreamDeckBrokerServer.Run(["--streamdeck-broker", "--streamdeck-parent-pid", Environment.ProcessId.ToString()]);
        }
        finally
        {
            Console.SetIn(previousIn);
            Console.SetOut(previousOut);
            Console.SetError(previousError);
        }

        Assert.Equal(0, exitCode);
        // Each non-empty output line is parsed as one JSON reply.
        var replies = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        // Replies come back in request order by id, one for each request.
        Assert.Equal([1, 2, 3, 4], replies.Select(reply => reply.GetProperty("id").GetInt32()));
        Assert.True(replies[0].GetProperty("success").GetBoolean());
        Assert.Equal(0, replies[0].GetProperty("devices").GetArrayLength());
        // Setting the brightness with no open device fails with broker.failure, opening the absent
        // device fails with device.open, and shutdown succeeds with exit code 0.
        Assert.False(replies[1].GetProperty("success").GetBoolean());
        Assert.Equal("broker.failure", replies[1].GetProperty("errorCode").GetString());
        Assert.Equal("device.open", replies[2].GetProperty("errorCode").GetString());
        Assert.True(replies[3].GetProperty("success").GetBoolean());
    }
}
