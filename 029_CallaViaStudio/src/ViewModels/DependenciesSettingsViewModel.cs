/*
 * Builds the optional dependencies shown in settings (audio and video effect SDKs, a speech model,
 * subtitle, voice-detection and translation models) as items, each given a probe, an install
 * action, a consumer refresh and a remove action. DependencyCategoryViewModel splits each list
 * into installed and available groups sorted by name, and splits again when an item's IsInstalled
 * or Name changes. CheckAsync probes every item and then refreshes the subtitle settings and the
 * shared availability service once. A culture change makes every item reload its localized text.
 */
using Avalonia.Controls;
using CallaVia.Studio.Effects.Maxine.Audio;
using CallaVia.Studio.Effects.Maxine.Runtime;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.Engine.Subtitles.Nmt;
using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.Engine.Tts;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Subtitles;

namespace CallaVia.Studio.ViewModels;

/// <summary>Splits dependencies into installed and downloadable presentation groups.</summary>
public sealed class DependencyCategoryViewModel : BaseViewModel
{
    /// <summary>
    /// Full item list in the order it was given; Refresh derives both groups from it each time.
    /// </summary>
    private readonly IReadOnlyList<DependencyItemViewModel> _items;

    public IReadOnlyList<DependencyItemViewModel> Downloaded { get; private set; } = [];
    public IReadOnlyList<DependencyItemViewModel> Available { get; private set; } = [];
    public bool HasDownloaded => Downloaded.Count > 0;
    public bool HasAvailable => Available.Count > 0;

    public DependencyCategoryViewModel(IReadOnlyList<DependencyItemViewModel> items)
    {
        _items = items;
        // Each item's property changes may move it between groups, so the category listens to all
        // of them.
        foreach (DependencyItemViewModel item in items) item.PropertyChanged += OnItemChanged;
        Refresh();
    }

    private void OnItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so it refreshes then too;
        // changes to other properties are ignored.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName is nameof(DependencyItemViewModel.IsInstalled)
            or nameof(DependencyItemViewModel.Name)) Refresh();
    }

    private void Refresh()
    {
        // Sorting once before filtering keeps both groups in culture-aware, case-insensitive name
        // order, so "opus" sorts before "Silero".
        DependencyItemViewModel[] ordered = _items.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        DependencyItemViewModel[] downloaded = ordered.Where(item => item.IsInstalled).ToArray();
        DependencyItemViewModel[] available = ordered.Where(item => !item.IsInstalled).ToArray();
        // Notifications are raised only when a group's contents or order actually differ. A Name
        // change that leaves the order the same raises nothing.
        if (!Downloaded.SequenceEqual(downloaded))
        {
            Downloaded = downloaded;
            OnPropertyChanged(nameof(Downloaded));
            OnPropertyChanged(nameof(HasDownloaded));
        }
        if (!Available.SequenceEqual(available))
        {
            Available = available;
            OnPropertyChanged(nameof(Available));
            OnPropertyChanged(nameof(HasAvailable));
        }
    }
}

/// <summary>
/// Current installation state and explicit user actions for optional model dependencies.
/// Missing dependencies stay visible to match the product's non-blocking dependency model.
/// </summary>
public sealed class DependenciesSettingsViewModel
{
    /// <summary>
    /// Optional; when null, RefreshConsumersAsync skips the subtitle model refresh.
    /// </summary>
    private readonly SubtitleSettingsViewModel? _subtitles;

    public DependenciesSettingsViewModel(
        ISubtitleModelStore? modelStore = null,
        SileroVadModelStore? vadStore = null,
        CameraEffectsRuntimeService? effects = null,
        SubtitleSettingsViewModel? subtitles = null)
    {
        // Missing stores are created here, so the lambdas below can use them without null checks.
        modelStore ??= new SubtitleModelStore();
        vadStore ??= new SileroVadModelStore();
        _subtitles = subtitles;

        var ttsStore = new TtsModelStore();
        SupertonicModelEntry tts = TtsModelRegistry.Supertonic3;
        // Size labels use integer division by 1_000_000, so 312_900_000 bytes shows as "~312 MB".
        Audio =
        [
            new DependencyItemViewModel(
                "NVIDIA Audio Effects SDK",
                "1.6.1 · Redistributable 1.6.1.2 GA",
                "Dependencies_AfxDescription",
                DependencyAvailability.ProbeAfx,
                async (progress, ct) => await MaxineAudioInstaller.InstallAsync(new Progress<MaxineInstallProgress>(value =>
                    progress.Report(new DependencyProgress(
                        value.Fraction,
                        value.Phase == MaxineInstallPhase.Downloading))), ct),
                RefreshConsumersAsync,
                string.Empty,
                OpenInstalledAppsAsync),
            new DependencyItemViewModel(
                "Dependencies_TtsName",
                string.Empty,
                "Dependencies_TtsDescription",
                () => ttsStore.IsDownloaded(tts),
                async (progress, ct) => await ttsStore.EnsureDownloadedAsync(
                    tts, new Progress<float>(v => progress.Report(new DependencyProgress(v))), ct),
                RefreshConsumersAsync,
                $"~{tts.EstimatedTotalBytes / 1_000_000} MB",
                () => RemoveModelAsync(ttsStore.GetBundleDirectory(tts)))
        ];

        // When an effects runtime service is supplied, probing and installing go through it;
        // otherwise the static Maxine runtime and installer are used.
        Video =
        [
            new DependencyItemViewModel(
                "NVIDIA Video Effects SDK",
                "0.7.6 · Redistributable",
                "Dependencies_VfxDescription",
                () => effects?.RefreshMaxineAvailability() ?? MaxineRuntime.Reprobe(),
                async (progress, ct) =>
                {
                    // Progress is marked cancellable only during the Downloading phase; every
                    // other installer phase reports CanCancel as false.
                    var reporter = new Progress<MaxineInstallProgress>(value =>
                        progress.Report(new DependencyProgress(
                            value.Fraction,
                            value.Phase == MaxineInstallPhase.Downloading)));
                    bool installed = effects is not null
                        ? await effects.InstallMaxineAsync(reporter, ct)
                        : await MaxineInstaller.InstallAsync(reporter, ct);
                    // The installer reports failure as false, which is turned into an exception
                    // carrying localized text so the item sees the install as failed.
                    if (!installed)
                        throw new InvalidOperationException(Text("Dependencies_Failed"));
                },
                RefreshConsumersAsync,
                string.Empty,
                OpenInstalledAppsAsync)
        ];

        var subtitleItems = new List<DependencyItemViewModel>();
        // Subtitle models are listed by engine, then by ascending size.
        foreach (SubtitleModelEntry model in SubtitleModelRegistry.All.Values
            .OrderBy(m => m.Engine)
            .ThenBy(m => m.SizeMB))
        {
            // Models flagged Managed get null install and remove actions, so the item has nothing
            // to download or delete.
            subtitleItems.Add(new DependencyItemViewModel(
                model.DisplayName,
                string.Empty,
                "SubtitleModel_" + model.Id,
                () => modelStore.IsDownloaded(model),
                model.Capabilities.HasFlag(SubtitleModelCapabilities.Managed) ? null :
                    async (progress, ct) => await modelStore.EnsureDownloadedAsync(
                        model, new Progress<float>(v => progress.Report(new DependencyProgress(v))), ct),
                RefreshConsumersAsync,
                $"~{model.SizeMB} MB",
                model.Capabilities.HasFlag(SubtitleModelCapabilities.Managed) ? null :
                    () => RemoveModelAsync(modelStore.GetLocalPath(model))));
        }

        subtitleItems.Add(new DependencyItemViewModel(
            "Silero VAD",
            "5.1.2",
            "Dependencies_VadDescription",
            () => vadStore.IsDownloaded,
            async (progress, ct) => await vadStore.EnsureDownloadedAsync(
                new Progress<float>(value => progress.Report(new DependencyProgress(value))), ct),
            RefreshConsumersAsync,
            "~2 MB",
            () => RemoveModelAsync(vadStore.ModelPath)));

        var nmtStore = new NmtModelStore();
        // The display name drops the " (OPUS-MT)" suffix and adds an "OPUS-MT: " prefix, so
        // "English → German (OPUS-MT)" becomes "OPUS-MT: English → German".
        foreach (NmtPairEntry pair in NmtModelRegistry.Pairs.Values.OrderBy(p => p.PairId))
        {
            subtitleItems.Add(new DependencyItemViewModel(
                "OPUS-MT: " + pair.DisplayName.Replace(" (OPUS-MT)", "", StringComparison.Ordinal),
                string.Empty,
                "Dependencies_NmtDescription",
                () => nmtStore.IsDownloaded(pair),
                async (progress, ct) => await nmtStore.EnsureDownloadedAsync(
                    pair, new Progress<float>(value => progress.Report(new DependencyProgress(value))), ct),
                RefreshConsumersAsync,
                $"~{pair.EstimatedTotalBytes / 1_000_000} MB",
                () => RemoveModelAsync(nmtStore.GetPairDirectory(pair))));
        }
        Subtitles = subtitleItems;

        // Categories are built only after all three lists are complete, because each category
        // subscribes to its items and sorts them in its constructor.
        AudioCategory = new DependencyCategoryViewModel(Audio);
        VideoCategory = new DependencyCategoryViewModel(Video);
        SubtitlesCategory = new DependencyCategoryViewModel(Subtitles);
        // Subscribes to the singleton's culture event, which is not detached anywhere in this
        // class.
        LocalizationManager.Instance.CultureChanged += RefreshLocalizedText;
    }

    private void RefreshLocalizedText()
    {
        foreach (DependencyItemViewModel item in
            Audio.Concat(Video).Concat(Subtitles)) item.RefreshLocalizedText();
    }

    public IReadOnlyList<DependencyItemViewModel> Audio { get; }
    public IReadOnlyList<DependencyItemViewModel> Video { get; }
    public IReadOnlyList<DependencyItemViewModel> Subtitles { get; }
    public DependencyCategoryViewModel AudioCategory { get; }
    public DependencyCategoryViewModel VideoCategory { get; }
    public DependencyCategoryViewModel SubtitlesCategory { get; }

    /// <summary>
    /// Items are probed one at a time in Audio, Video, Subtitles order, and consumers are refreshed
    /// once after all of them rather than after each item.
    /// </summary>
    public async Task CheckAsync()
    {
        foreach (DependencyItemViewModel item in Audio.Concat(Video).Concat(Subtitles))
        {
            await item.CheckAsync(false);
        }
        await RefreshConsumersAsync();
    }

    /// <summary>
    /// The subtitle settings refresh their model list first, then the shared availability service
    /// is refreshed asynchronously.
    /// </summary>
    private async Task RefreshConsumersAsync()
    {
        _subtitles?.RefreshInstalledModels();
        await DependencyAvailability.Instance.RefreshAsync();
    }

    /// <summary>
    /// Looks the key up in the running application's resources and falls back to the key itself
    /// when there is no application or the resource is not a string.
    /// </summary>
    private static string Text(string key) => Avalonia.Application.Current?.FindResource(key) as string ?? key;

    /// <summary>Opens Windows' installed-app settings where NVIDIA's redistributable can be removed.</summary>
    private static Task OpenInstalledAppsAsync()
    {
        // The settings URI only works through the shell on Windows, so other platforms throw.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true });
        return Task.CompletedTask;
    }

    private static Task RemoveModelAsync(string path)
    {
        string full = Path.GetFullPath(path);
        // Refuses to delete a drive root. "C:\" has root "C:\" and trims to "C:\", so it throws,
        // while "C:\models\x" has root "C:\" and proceeds.
        if (string.Equals(Path.GetPathRoot(full), Path.TrimEndingDirectorySeparator(full), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invalid model path.");
        // A file path deletes the file and a directory path deletes the whole tree; if neither
        // exists, nothing happens.
        if (File.Exists(full)) File.Delete(full); else if (Directory.Exists(full)) Directory.Delete(full, recursive: true);
        return Task.CompletedTask;
    }
}

/// <summary>
/// CanCancel defaults to true, so plain download progress is cancellable unless an installer phase
/// says otherwise.
/// </summary>
public readonly record struct DependencyProgress(double Fraction, bool CanCancel = true);
