/*
 * Tests how AppSettings loads and saves through AppSettingsFileStore in a temp directory that each
 * test gets on its own and Dispose deletes. Each CreateStore call makes a new store over the same
 * settings.json, so separate Load calls act like separate sessions of the program sharing one
 * file. The tests cover a missing file, a round trip, merging, corruption, settings with no store,
 * and conflict recovery.
 */
using CallaVia.Studio.Services;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class AppSettingsPersistenceTests : IDisposable
{
    private readonly DirectoryInfo _directory = Directory.CreateTempSubdirectory("callavia-settings-");

    private string SettingsPath => Path.Combine(_directory.FullName, "settings.json");

    private AppSettingsFileStore CreateStore() => new(SettingsPath, AppSettings.JsonOptions);

    public void Dispose() => _directory.Delete(recursive: true);

    [Fact]
    public void ChangedValueIsSavedAndLoadedBack()
    {
        var first = AppSettings.Load(CreateStore());
        // Before any save there is no file, so the load reports Missing but still gives usable
        // settings.
        Assert.Equal(AppSettingsLoadStatus.Missing, first.Status);
        first.Settings.RecordingFrameRate = 60;
        first.Settings.UiLanguage = "en";

        Assert.True(first.Settings.SaveDurably().Succeeded);

        var reloaded = AppSettings.Load(CreateStore());
        Assert.Equal(AppSettingsLoadStatus.Loaded, reloaded.Status);
        Assert.Equal(60, reloaded.Settings.RecordingFrameRate);
        Assert.Equal("en", reloaded.Settings.UiLanguage);
        Assert.True(reloaded.Settings.HasSettingsStore);
    }

    [Fact]
    public void DrawingOpacityKeepsItsValueThroughItsHexAndItsSavedPresetThroughAReload()
    {
        var settings = AppSettings.Load(CreateStore()).Settings;
        settings.Drawing.Opacity = 0.5;
        // Writing the hex back to itself checks that converting the colour does not change the
        // opacity set above.
        settings.Drawing.ColorHex = settings.Drawing.ColorHex;
        Assert.Equal(0.5, settings.Drawing.Opacity);
        Assert.True(settings.Drawing.SaveSelectedPreset());
        Assert.True(settings.SaveDurably().Succeeded);

        // The preset saved above is reloaded as the active one, with the id "pen".
        Assert.Equal("pen", AppSettings.Load(CreateStore()).Settings.Drawing.ActivePresetId);
    }

    [Fact]
    public void TwoSessionsKeepEachOthersChanges()
    {
        var first = AppSettings.Load(CreateStore()).Settings;
        // The first save creates the file, so the second session loads the same baseline.
        Assert.True(first.SaveDurably().Succeeded);
        var second = AppSettings.Load(CreateStore()).Settings;

        first.RecordingFrameRate = 50;
        Assert.True(first.SaveDurably().Succeeded);
        second.UiLanguage = "en";
        Assert.True(second.SaveDurably().Succeeded);

        // Each session changed a different field, so the reload keeps both changes rather than the
        // last writer's whole file.
        var merged = AppSettings.Load(CreateStore()).Settings;
        Assert.Equal(50, merged.RecordingFrameRate);
        Assert.Equal("en", merged.UiLanguage);
    }

    [Fact]
    public void CorruptFileIsMovedAsideAndDefaultsLoad()
    {
        File.WriteAllText(SettingsPath, "{ not json");

        var result = AppSettings.Load(CreateStore());

        Assert.Equal(AppSettingsLoadStatus.CorruptPreserved, result.Status);
        Assert.NotNull(result.RecoveryArtifactPath);
        Assert.Equal("{ not json", File.ReadAllText(result.RecoveryArtifactPath!));
        // The corrupt file is moved aside, not copied, and the settings fall back to defaults such
        // as the 30 fps frame rate.
        Assert.False(File.Exists(SettingsPath));
        Assert.Equal(30, result.Settings.RecordingFrameRate);
    }

    [Fact]
    public void UnsavedSettingsReportNoStore()
    {
        // A directly constructed instance has no store, so a durable save cannot succeed.
        var settings = new AppSettings();

        Assert.False(settings.HasSettingsStore);
        Assert.False(settings.SaveDurably().Succeeded);
    }

    [Fact]
    public void RecoveryAppliesTheOtherSessionsValuesAndReportsThem()
    {
        var local = AppSettings.Load(CreateStore()).Settings;
        Assert.True(local.SaveDurably().Succeeded);
        var other = AppSettings.Load(CreateStore()).Settings;

        // Both sessions change the station profile: the later save is a conflict.
        local.StudioDisplayId = "display-a";
        Assert.True(local.SaveDurably().Succeeded);
        other.StudioDisplayId = "display-b";
        // The other session changed the same station field after its own load, so its save fails
        // with a conflict code instead of overwriting the newer value.
        var conflict = other.SaveDurably();
        Assert.False(conflict.Succeeded);
        Assert.Equal("settings_station_profile_conflict", conflict.DiagnosticCode);
        // The station editor rolls its change back before recovering.
        other.StudioDisplayId = null;

        var changed = new List<string>();
        other.PropertyChanged += (_, e) => changed.Add(e.PropertyName!);
        // Recovery adopts the value saved by the other session and raises PropertyChanged for it,
        // so bound views refresh.
        Assert.True(other.RecoverPersistence().Succeeded);
        Assert.Equal("display-a", other.StudioDisplayId);
        Assert.Contains(nameof(AppSettings.StudioDisplayId), changed);
    }
}
