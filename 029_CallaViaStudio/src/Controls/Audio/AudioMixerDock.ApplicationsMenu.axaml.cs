/*
 * Fills an applications submenu asynchronously each time it opens. A disabled loading item shows
 * first, then an audio application snapshot is fetched, with window and metadata lookups on
 * background tasks. Each run owns a CancellationTokenSource stored in _applicationDiscovery.
 * Results are applied only if that run was not cancelled, the DataContext is unchanged and the
 * submenu is still open. Failures in window or metadata lookup are logged and the menu is still
 * built without that data, while a failed snapshot turns into a single disabled error item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ScreenCapture.Models;
using CallaVia.Studio.ViewModels.Audio;

namespace CallaVia.Studio.Controls.Audio;

public partial class AudioMixerDock : UserControl
{
    /// <summary>
    /// Per-executable display data for a menu entry; when a path has no entry, the default value
    /// (null Name and Icon) is passed on.
    /// </summary>
    internal readonly record struct ApplicationMenuMetadata(string Name, byte[] Icon);

    private async void OnApplicationsSubmenuOpened(object? sender, RoutedEventArgs e)
    {
        // Submenu-opened events can bubble up from nested items, so only openings raised by this
        // handler's own menu start a discovery.
        if (!ReferenceEquals(sender, e.Source)
            || sender is not MenuItem menu
            || DataContext is not AudioMixerViewModel audioMixer)
            return;

        // Any earlier run is cancelled and its items cleared before this run installs its own
        // token source and items.
        CancelApplicationDiscovery();
        ClearApplicationItems();
        _applicationMenu = menu;
        // Removing before adding keeps one subscription per menu, even though the handler runs on
        // every opening.
        menu.PropertyChanged -= OnApplicationsClosed;
        menu.PropertyChanged += OnApplicationsClosed;

        // The source is disposed when this method returns, so the finally block only releases the
        // field if no newer opening replaced it.
        using var discovery = new CancellationTokenSource();
        _applicationDiscovery = discovery;
        menu.Items.Clear();
        menu.Items.Add(new MenuItem
        {
            Header = LocalizationManager.Instance.Get("AudioMixer_ApplicationsLoading"),
            IsEnabled = false,
        });

        try
        {
            try
            {
                // If the 15-second limit expires, WaitAsync throws TimeoutException rather than
                // OperationCanceledException, so the outer general catch shows the failed item.
                ApplicationAudioCatalogSnapshot snapshot = await audioMixer
                    .GetApplicationsAsync(discovery.Token)
                    .WaitAsync(TimeSpan.FromSeconds(15), discovery.Token);

                IReadOnlyList<CaptureWindow> windows = Array.Empty<CaptureWindow>();
                IReadOnlyDictionary<string, ApplicationMenuMetadata> metadata =
                    new Dictionary<string, ApplicationMenuMetadata>();

                if (snapshot.AvailableApplications.Count > 0)
                {
                    try
                    {
                        // On failure or a 5-second timeout, windows stays empty and items are
                        // built without window data.
                        windows = await Task.Run(_readApplicationWindows, discovery.Token)
                            .WaitAsync(TimeSpan.FromSeconds(5), discovery.Token);
                    }
                    catch (OperationCanceledException) when (discovery.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        DiagnosticsLogger.Error("ApplicationAudioWindowDiscovery", ex);
                    }

                    try
                    {
                        // Keys compare case-insensitively, so two targets whose paths differ only
                        // in case make ToDictionary throw; that is logged and every item then gets
                        // default metadata.
                        metadata = await Task.Run(
                                () => snapshot.AvailableApplications.ToDictionary(
                                    target => target.ExecutablePath,
                                    target => _readApplicationMetadata(target.ExecutablePath),
                                    StringComparer.OrdinalIgnoreCase),
                                discovery.Token)
                            .WaitAsync(TimeSpan.FromSeconds(5), discovery.Token);
                    }
                    catch (OperationCanceledException) when (discovery.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        DiagnosticsLogger.Error("ApplicationAudioMetadataDiscovery", ex);
                    }
                }

                // Stale results are dropped if this run was cancelled, the view model was swapped,
                // or the user closed the submenu during the awaits.
                if (discovery.IsCancellationRequested
                    || !ReferenceEquals(DataContext, audioMixer)
                    || !menu.IsSubMenuOpen)
                    return;

                // This removes the loading placeholder before the real entries are added.
                menu.Items.Clear();
                foreach (ApplicationAudioTarget target in snapshot.AvailableApplications)
                {
                    metadata.TryGetValue(target.ExecutablePath, out ApplicationMenuMetadata targetMetadata);
                    MenuItem item = CreateApplicationMenuItem(target, windows, targetMetadata);
                    string tip = target.ExecutablePath;
                    // Ambiguous targets get the ambiguity note, and every other non-Available
                    // value gets the permissions note, on a second tooltip line after the path.
                    if (target.Availability != ApplicationAudioAvailability.Available)
                    {
                        tip = string.Concat(
                            tip,
                            "\n",
                            LocalizationManager.Instance.Get(target.Availability == ApplicationAudioAvailability.Ambiguous
                                ? "AudioMixer_ApplicationAmbiguous"
                                : "AudioMixer_ApplicationPermissions"));
                    }

                    ToolTip.SetTip(item, tip);
                    menu.Items.Add(item);
                }

                // With no applications, the cleared menu would be empty, so a disabled placeholder
                // says so.
                if (snapshot.AvailableApplications.Count == 0)
                {
                    menu.Items.Add(new MenuItem
                    {
                        Header = LocalizationManager.Instance.Get("AudioMixer_ApplicationsEmpty"),
                        IsEnabled = false,
                    });
                }

                // Snapshot diagnostics go one per line in the tooltip of a disabled marker placed
                // after the entries.
                if (snapshot.Diagnostics.Count > 0)
                {
                    var incomplete = new MenuItem
                    {
                        Header = LocalizationManager.Instance.Get("AudioMixer_ApplicationsIncomplete"),
                        IsEnabled = false,
                    };
                    ToolTip.SetTip(incomplete, string.Join("\n", snapshot.Diagnostics));
                    menu.Items.Add(incomplete);
                }
            }
            catch (OperationCanceledException) when (discovery.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error("ApplicationAudioDiscovery", ex);
                // The same staleness check as on success keeps an error from overwriting a newer
                // run or a closed menu.
                if (discovery.IsCancellationRequested
                    || !ReferenceEquals(DataContext, audioMixer)
                    || !menu.IsSubMenuOpen)
                    return;

                // _applicationMenu is set again after ClearApplicationItems, in the same order as
                // at the start of the run.
                ClearApplicationItems();
                _applicationMenu = menu;
                menu.Items.Clear();
                var failed = new MenuItem
                {
                    Header = LocalizationManager.Instance.Get("AudioMixer_ApplicationsFailed"),
                    IsEnabled = false,
                };
                ToolTip.SetTip(failed, ex.Message);
                menu.Items.Add(failed);
            }
        }
        finally
        {
            // A newer opening may already have stored its own source here, and that one must not
            // be cleared.
            if (ReferenceEquals(_applicationDiscovery, discovery))
                _applicationDiscovery = null;
        }
    }
}
