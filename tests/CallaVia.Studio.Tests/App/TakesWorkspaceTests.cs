/*
 * Covers the takes workspace. The subtitle preview loads cues from an .srt file beside a take, and
 * the ASS text extractor strips an event down to its words. Rejecting a take moves its file aside,
 * and picking a subtitle model in the workspace writes it into the app settings. The two UI tests
 * follow the same steps: bind the workspace to a RecordedTakesViewModel, show it in a window, and
 * run the dispatcher's jobs so the controls exist before they are looked up. Each UI test disposes
 * the workspace at the end.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CallaVia.Studio.Controls.Takes;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class TakesWorkspaceTests
{
    [Fact]
    public async Task SubtitlePreviewReadsTheSidecarSrtAndFollowsThePosition()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var video = Path.Combine(folder, "take.mp4");
        // The video may be empty. Only its path matters, because the cues come from the .srt file
        // of the same name.
        File.WriteAllText(video, "");
        // This gives two cues, "Hello" from 1.0 s to 2.5 s and "World" from 3.0 s to 4.0 s.
        File.WriteAllText(Path.ChangeExtension(video, ".srt"),
            "1\n00:00:01,000 --> 00:00:02,500\nHello\n\n2\n00:00:03,000 --> 00:00:04,000\nWorld\n");
        await using var preview = new TakeSubtitlePreview { ShowCaptions = true };

        await preview.SelectAsync(video);
        // 1.2 s falls inside the first cue, 1.0–2.5 s, so CurrentText must be "Hello". Cues still
        // holds both entries.
        preview.UpdatePosition(1.2);

        Assert.Equal(["Hello", "World"], preview.Cues.Select(cue => cue.Text));
        Assert.Equal("Hello", preview.CurrentText);
    }

    [Fact]
    public void AssEventsKeepOnlyTheirText()
    {
        // The eight comma-separated fields before the text are dropped, braced override tags such
        // as {\i1} are removed, and \N becomes a newline.
        Assert.Equal("Line one\nline two",
            TakeSubtitleReader.AssText("0,0,Default,,0,0,0,,{\\i1}Line one\\Nline two{\\i0}"));
    }

    [AvaloniaFact]
    public async Task RejectOnATakeCardMovesTheFileAside()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, "take.mp4");
        File.WriteAllText(path, "");
        var takes = new RecordedTakesViewModel();
        var workspace = new TakesWorkspace();
        workspace.Bind(takes);
        // The take is registered after Bind, so the workspace must add a card for it while it is
        // already bound.
        takes.RegisterTake(path, TimeSpan.FromSeconds(3));
        var window = new Window { Content = workspace };
        window.Show();
        // RunJobs processes the queued layout and binding work, so the card exists before the
        // visual tree is searched.
        Dispatcher.UIThread.RunJobs();

        var card = workspace.GetVisualDescendants().OfType<TakeCard>().Single();
        // This relies on the reject button being the card's last button in visual order.
        var reject = card.GetVisualDescendants().OfType<Button>().Last();
        // Raising Click directly fires the button's handler without any pointer input.
        reject.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Empty(takes.Takes);
        // The file has to end up in a "Rejected" folder next to where it was, and the take has to
        // be gone from the list.
        Assert.True(File.Exists(Path.Combine(folder, "Rejected", "take.mp4")));
        await workspace.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task ChoosingAModelInTheWorkspaceWritesTheSubtitleSettings()
    {
        var settings = new AppSettings();
        var takes = new RecordedTakesViewModel(settings);
        var workspace = new TakesWorkspace();
        workspace.Bind(takes);
        var window = new Window { Content = workspace };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var selector = workspace.FindControl<ComboBox>("TakeSubtitleModelSelector")!;
        // The test picks a model other than the current one, so a write to ModelId can be seen.
        var other = takes.Subtitles.Models.First(model => model.Id != settings.SubtitleSettings.ModelId);
        selector.SelectedItem = other;
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(other.Id, settings.SubtitleSettings.ModelId);
        await workspace.DisposeAsync();
    }
}
