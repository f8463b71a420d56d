/*
 * One test gathers the string keys the app uses and checks that every one of them is in both the
 * Russian and English dictionaries. It finds the keys by scanning the project's source and markup
 * files with regular expressions, and adds keys built from enums, the default Stream Deck profile
 * and the subtitle model registry. It also checks that one sync problem code localises in English
 * and that both dictionaries hold exactly the same keys. It runs headless so that theme resources
 * on Application.Current can filter out markup look-ups the dictionaries need not hold.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.ProjectSync.Runtime;
using CallaVia.Studio.Services.StreamDeck;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class StringKeyTests
{
    /// <summary>
    /// The string keys the app's built files use (markup resources no other dictionary or the theme
    /// holds, literal LocalizationManager look-ups, Prefix_Name literals of a prefix the files know,
    /// the projection widget names, the problems the sync code sets, the names of the tools the
    /// rail and a Stream Deck key select, the subtitle models' descriptions) are in both
    /// Strings.ru.axaml and Strings.en.axaml.
    /// </summary>
    [AvaloniaFact]
    public void EveryUsedStringKeyIsInBothLanguages()
    {
        // The loop climbs from the test output directory to the checkout folder that holds the
        // project file, and Parent! throws if the climb reaches the root without finding it.
        var checkout = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(checkout.FullName, "029_CallaViaStudio", "BrireVia.csproj"))) checkout = checkout.Parent!;
        var root = Path.Combine(checkout.FullName, "029_CallaViaStudio");
        // Keys collects every x:Key attribute value in a markup text.
        static HashSet<string> Keys(string text) => [.. Regex.Matches(text, "x:Key=\"([^\"]+)\"").Select(m => m.Groups[1].Value)];
        var ru = Keys(File.ReadAllText(Path.Combine(root, "src", "Localization", "Strings.ru.axaml")));
        var en = Keys(File.ReadAllText(Path.Combine(root, "src", "Localization", "Strings.en.axaml")));
        // Files that the project file removes from the build are left out, and GetFullPath makes
        // their paths match the enumerated ones.
        var leftOut = Regex.Matches(File.ReadAllText(Path.Combine(root, "BrireVia.csproj")), "Remove=\"(src/[^\"*]+)\"")
            .Select(m => Path.GetFullPath(Path.Combine(root, m.Groups[1].Value))).ToHashSet();
        var files = Directory.EnumerateFiles(Path.Combine(root, "src"), "*.*", SearchOption.AllDirectories)
            .Where(f => (f.EndsWith(".cs") || f.EndsWith(".axaml")) && !leftOut.Contains(f) && !Path.GetFileName(f).StartsWith("Strings."))
            .ToDictionary(f => f, File.ReadAllText);
        // Keys defined in other markup dictionaries are skipped when markup look-ups are checked.
        var otherKeys = files.Where(f => f.Key.EndsWith(".axaml")).SelectMany(f => Keys(f.Value)).ToHashSet();
        // A prefix is a Russian key up to and including its first underscore, so a key A_B yields
        // A_.
        var prefixes = ru.Where(k => k.Contains('_')).Select(k => k[..(k.IndexOf('_') + 1)]).ToHashSet();
        // Each widget kind K yields the key ProjectionWidgetK.
        var used = new SortedSet<string>(Enum.GetValues<OverlayWidgetKind>().Select(kind => "ProjectionWidget" + kind));
        foreach (var (path, text) in files)
        {
            if (path.EndsWith(".axaml"))
                used.UnionWith(Regex.Matches(text, @"\{(?:Dynamic|Static)Resource (\w[\w.]*)\}").Select(m => m.Groups[1].Value)
                    .Where(k => !otherKeys.Contains(k) && !Application.Current!.TryGetResource(k, ThemeVariant.Light, out _)));
            else
                used.UnionWith(Regex.Matches(text, "LocalizationManager\\.Instance\\.Get\\(\"([^\"]+)\"\\)|\"([A-Za-z]\\w*_\\w*[A-Za-z0-9])\"")
                    .Where(m => m.Groups[1].Success || prefixes.Contains(m.Value[1..(m.Value.IndexOf('_') + 1)]))
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value));
        }

        // In the ProjectSync files, a problem code is a quoted local_ word or a lower-case word
        // quoted after a problem assignment, a listed call, or a three-digit number followed by a
        // comma or =>. Each code yields a key ProjectSync_Problem_ followed by the code.
        used.UnionWith(files.Where(f => f.Key.Contains(Path.Combine("Services", "ProjectSync")))
            .SelectMany(f => Regex.Matches(f.Value, "\"(local_\\w+)\"|(?<=(?:(?:Problem|_failures\\[\\w+\\.\\w+\\]) = [^;]*|Problem\\(|RefreshRuntimesFor\\(link, |MarkBlocked\\(\\w+, |CanonicalizationException\\(|\\d{3}(?:,| =>) ))\"([a-z]\\w*)\""))
            .Select(m => "ProjectSync_Problem_" + (m.Groups[1].Success ? m.Groups[1] : m.Groups[2]).Value));
        var profile = StreamDeckProfileFactory.CreateCallaViaDefault();
        // A tool counts for the Stream Deck if placing it as a SelectTool argument on page 0, key
        // 1 draws no tool.invalid issue. The filter runs lazily, when the Concat below is
        // enumerated.
        var deckTools = Enum.GetValues<InkTool>().Where(tool =>
        {
            profile.Pages[0].Keys[1] = new() { ActionId = StreamDeckActionIds.SelectTool, Argument = tool.Name() };
            return StreamDeckProfileValidator.Validate(profile).All(issue => issue.Code != "streamdeck.profile.tool.invalid");
        });
        // Tools the rail's markup references as InkTool.X}.
        var railTools = Regex.Matches(files[Path.Combine(root, "src", "Controls", "Layout", "ToolsRail.axaml")], @"InkTool\.(\w+)\}")
            .Select(m => Enum.Parse<InkTool>(m.Groups[1].Value));
        used.UnionWith(deckTools.Concat(railTools).Select(tool => "Tool" + tool.Name()));
        used.UnionWith(SubtitleModelRegistry.All.Values.Select(model => "SubtitleModel_" + model.Id));

        var missing = used.Where(key => !ru.Contains(key) || !en.Contains(key)).ToList();
        Assert.True(missing.Count == 0, "Missing: " + string.Join(", ", missing));
        // The culture state is captured and restored, so the switch to English does not leak into
        // other tests.
        var language = LocalizationManager.Instance.CaptureState();
        LocalizationManager.Instance.SetCulture("en");
        try { Assert.Equal("No connection to the cloud", ProjectSyncProblemCodes.Localize("offline")); }
        finally { LocalizationManager.Instance.RestoreState(language); }
        // Both dictionaries, in sorted order, must hold exactly the same keys.
        Assert.Equal(ru.Order(), en.Order());
    }
}
