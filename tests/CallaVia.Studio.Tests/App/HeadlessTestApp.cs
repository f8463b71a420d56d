using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(CallaVia.Studio.Tests.App.HeadlessTestApp))]

namespace CallaVia.Studio.Tests.App;

/// <summary>Headless application for the app's control tests: the Fluent theme, no window system.</summary>
public sealed class HeadlessTestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Tests that build the program's services share process-wide state (the profile root, the web API
/// variable, App.Services, the camera registry's device check), so they run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppProfileCollection
{
    public const string Name = "App profile";
}
