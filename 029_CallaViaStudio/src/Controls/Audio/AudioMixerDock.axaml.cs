/*
 * Code-behind for the audio mixer dock: it handles the clicks that open channel filter editors,
 * the advanced properties dialog and the diagnostics and routing windows, and the clicks that add
 * or remove mixer sources through the AudioMixerViewModel held in DataContext. Secondary windows
 * are kept in fields, so a repeat click brings a visible window forward instead of opening a
 * second one, and each window's Closed handler clears its entry. Application menu items are built
 * from the enumerated capture windows and from per-executable metadata. Their decoded icon bitmaps
 * are kept in a list that ClearApplicationItems disposes when the submenu closes, the data context
 * changes or the control leaves the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using CallaVia.Studio.ViewModels.Audio;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Controls.Properties;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ScreenCapture;
using CallaVia.Studio.ScreenCapture.Models;
using Image = Avalonia.Controls.Image;
using System.Globalization;
using System.Diagnostics;
using System.Buffers.Binary;

namespace CallaVia.Studio.Controls.Audio;

public partial class AudioMixerDock : UserControl
{
    private AudioDiagnosticsWindow? _diagnosticsWindow;
    private AudioRoutingWindow? _routingWindow;
    /// <summary>
    /// Token source for an application discovery in progress; CancelApplicationDiscovery cancels it
    /// and drops the reference.
    /// </summary>
    private CancellationTokenSource? _applicationDiscovery;
    /// <summary>
    /// Supplied through the constructor; the public constructor passes the platform readers below.
    /// </summary>
    private readonly Func<IReadOnlyList<CaptureWindow>> _readApplicationWindows;
    private readonly Func<string, ApplicationMenuMetadata> _readApplicationMetadata;
    /// <summary>
    /// Keyed by channel Id, so each channel has at most one filter editor open at a time.
    /// </summary>
    private readonly Dictionary<string, AudioFilterEditorWindow> _settingsWindows = new();
    private MenuItem? _applicationMenu;
    /// <summary>
    /// Bitmaps decoded for application menu icons. This control owns them and ClearApplicationItems
    /// disposes them.
    /// </summary>
    private readonly List<Bitmap> _applicationIcons = new();

    public AudioMixerDock()
        : this(ReadApplicationWindows, ReadApplicationMetadata)
    {
    }

    /// <summary>
    /// Lets a caller inject the window and metadata readers; when no metadata reader is given,
    /// every path yields the default ApplicationMenuMetadata.
    /// </summary>
    internal AudioMixerDock(
        Func<IReadOnlyList<CaptureWindow>> readApplicationWindows,
        Func<string, ApplicationMenuMetadata>? readApplicationMetadata = null)
    {
        _readApplicationWindows = readApplicationWindows;
        _readApplicationMetadata = readApplicationMetadata ?? (_ => default);
        InitializeComponent();
    }

    /// <summary>
    /// The button's Tag carries the channel. A visible editor for that channel is brought forward;
    /// a hidden one only leaves a stale entry, which is removed before a new modal editor is
    /// created.
    /// </summary>
    private void OnChannelSettingsClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AudioChannelViewModel channel })
            return;

        if (_settingsWindows.TryGetValue(channel.Id, out var existing))
        {
            if (existing.IsVisible)
            {
                WindowActivation.BringToFront(existing);
                return;
            }

            _settingsWindows.Remove(channel.Id);
        }

        var window = new AudioFilterEditorWindow(channel);
        _settingsWindows[channel.Id] = window;
        window.Closed += (_, _) => _settingsWindows.Remove(channel.Id);
        if (TopLevel.GetTopLevel(this) is Window owner)
            window.ShowDialog(owner);
        else
            window.Show();
    }

    private void OnAdvancedPropertiesClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AudioMixerViewModel vm)
            return;

        var dialog = new AdvancedAudioPropertiesDialog(vm);
        if (TopLevel.GetTopLevel(this) is Window owner)
            dialog.ShowDialog(owner);
        else
            dialog.Show();
    }

    /// <summary>
    /// Visibility is checked before DataContext, so an open diagnostics window is brought forward
    /// even when the data context is no longer a mixer. The window is modeless and owned by the
    /// top-level window when there is one.
    /// </summary>
    private void OnDiagnosticsClick(object? sender, RoutedEventArgs e)
    {
        if (_diagnosticsWindow is { IsVisible: true })
        {
            WindowActivation.BringToFront(_diagnosticsWindow);
            return;
        }

        if (DataContext is not AudioMixerViewModel mixer)
            return;

        var window = new AudioDiagnosticsWindow(mixer);
        _diagnosticsWindow = window;
        window.Closed += (_, _) => _diagnosticsWindow = null;
        if (TopLevel.GetTopLevel(this) is Window owner)
            window.Show(owner);
        else
            window.Show();
    }

    /// <summary>
    /// On detach this cancels discovery, releases the icon bitmaps and closes the diagnostics and
    /// routing windows, so none of them outlive the dock.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        CancelApplicationDiscovery();
        ClearApplicationItems();
        _diagnosticsWindow?.Close();
        _routingWindow?.Close();
        base.OnDetachedFromVisualTree(e);
    }

    private void OnRoutingClick(object? sender, RoutedEventArgs e)
    {
        if (_routingWindow is { IsVisible: true })
        {
            WindowActivation.BringToFront(_routingWindow);
            return;
        }

        if (DataContext is not AudioMixerViewModel vm)
            return;

        // The routing editor is created from the current view model each time the window opens.
        var window = new AudioRoutingWindow(vm.CreateRoutingEditor());
        _routingWindow = window;
        window.Closed += (_, _) => _routingWindow = null;
        if (TopLevel.GetTopLevel(this) is Window owner)
            window.Show(owner);
        else
            window.Show();
    }

    /// <summary>
    /// Closes the routing window, whose editor came from the previous view model. The diagnostics
    /// window stays open.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        CancelApplicationDiscovery();
        ClearApplicationItems();
        _routingWindow?.Close();
        base.OnDataContextChanged(e);
    }

    private void OnRemoveChannelClick(object? sender, RoutedEventArgs e)
    {
        // The Tag holds the channel id. Nothing happens while the mixer reports CanEditSources as
        // false, and failures are logged instead of thrown.
        if (sender is not Button { Tag: string channelId })
            return;

        if (DataContext is not AudioMixerViewModel vm)
            return;

        if (!vm.CanEditSources)
            return;

        try
        {
            vm.RemoveChannel(channelId);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("RemoveAudioChannel", ex);
        }
    }

    /// <summary>
    /// The clicked menu item's DataContext is the device. Exceptions are caught so none escape this
    /// async void handler.
    /// </summary>
    private async void OnAddMicrophoneClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AudioMixerViewModel mixerVm)
            return;

        if (e.Source is not MenuItem { DataContext: AudioDevice device })
            return;

        try
        {
            await mixerVm.AddMicrophoneAsync(device);
        }
        catch (Exception)
        {
        }
    }

    private void CancelApplicationDiscovery()
    {
        _applicationDiscovery?.Cancel();
        _applicationDiscovery = null;
    }

    /// <summary>
    /// Returns an empty list when no screen-capture platform provider is loaded.
    /// </summary>
    private static IReadOnlyList<CaptureWindow> ReadApplicationWindows()
    {
        var provider = ScreenCapturePlatformLoader.Current;
        return provider?.CreateEnumerator().GetWindows() ?? [];
    }

    /// <summary>
    /// Each lookup has its own guard, so a failed description lookup does not prevent the icon
    /// lookup. Either value may be null in the result.
    /// </summary>
    private static ApplicationMenuMetadata ReadApplicationMetadata(string executablePath)
    {
        string? name = null;
        byte[]? icon = null;
        try
        {
            name = FileVersionInfo.GetVersionInfo(executablePath).FileDescription;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("ApplicationAudioDescription", ex);
        }

        try
        {
            icon = ScreenCapturePlatformLoader.Current?.CreateEnumerator()
                .GetApplicationIcon(executablePath);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("ApplicationAudioIcon", ex);
        }

        return new ApplicationMenuMetadata(name, icon);
    }

    /// <summary>
    /// The matching window is the first titled window whose Pid equals the target's ProcessId
    /// (checked only when ProcessId is positive); failing that, it is the first titled window owned
    /// by any descendant process. The header prefers the window title, then the metadata name, then
    /// the target name. The item is enabled only for Supported targets.
    /// </summary>
    internal MenuItem CreateApplicationMenuItem(
        ApplicationAudioTarget target,
        IReadOnlyList<CaptureWindow> windows,
        ApplicationMenuMetadata metadata = default)
    {
        CaptureWindow? matching = target.ProcessId > 0
            ? windows.FirstOrDefault(candidate =>
                candidate.Pid == target.ProcessId && !string.IsNullOrWhiteSpace(candidate.Title))
            : null;
        matching ??= windows.FirstOrDefault(candidate =>
            !string.IsNullOrWhiteSpace(candidate.Title) &&
            target.Descendants.Any(process => process.ProcessId == candidate.Pid));

        Avalonia.Controls.Control icon = new Material.Icons.Avalonia.MaterialIcon
        {
            Kind = Material.Icons.MaterialIconKind.Application,
            Width = 18, Height = 18
        };
        // The icon from a matching window takes precedence over the icon read from the
        // executable's metadata.
        byte[]? iconData = matching?.IconData ?? metadata.Icon;
        if (iconData is { Length: >= 8 })
        {
            int width = BinaryPrimitives.ReadInt32LittleEndian(iconData);
            int height = BinaryPrimitives.ReadInt32LittleEndian(iconData.AsSpan(4));
            // The data must be an 8-byte header of little-endian width and height followed by
            // exactly width*height*4 pixel bytes. A 16x16 icon is 8 + 1024 = 1032 bytes. The 512
            // limit keeps the product at most 1,048,576, well within int range.
            if (width is > 0 and <= 512 && height is > 0 and <= 512 &&
                iconData.Length == 8 + (width * height * 4))
            {
                var bitmap = IconDataConverter.Instance.Convert(
                    iconData,
                    typeof(Bitmap),
                    null,
                    CultureInfo.InvariantCulture) as Bitmap;
                if (bitmap is not null)
                {
                    // Kept so the bitmap can be disposed later; the generic application icon
                    // remains when decoding fails.
                    _applicationIcons.Add(bitmap);
                    icon = new Image { Source = bitmap, Width = 18, Height = 18 };
                }
            }
        }

        return new MenuItem
        {
            Header = matching?.Title ??
                (string.IsNullOrWhiteSpace(metadata.Name) ? target.Name : metadata.Name),
            Tag = target,
            IsEnabled = target.Availability == ApplicationAudioAvailability.Supported,
            Icon = icon
        };
    }

    /// <summary>
    /// Reacts only when IsSubMenuOpen turns false on the menu currently stored in _applicationMenu.
    /// </summary>
    private void OnApplicationsClosed(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != MenuItem.IsSubMenuOpenProperty ||
            sender is not MenuItem { IsSubMenuOpen: false } menu ||
            !ReferenceEquals(_applicationMenu, menu))
        {
            return;
        }

        CancelApplicationDiscovery();
        ClearApplicationItems();
    }

    private void ClearApplicationItems()
    {
        if (_applicationMenu is { } menu)
        {
            // The field is cleared first, so a later call finds no menu to reset.
            _applicationMenu = null;
            foreach (MenuItem item in menu.Items.OfType<MenuItem>())
            {
                // Image sources are detached before the bitmaps are disposed below, so no item
                // keeps a disposed bitmap.
                if (item.Icon is Image image)
                    image.Source = null;
            }
            menu.Items.Clear();
            // Leaves a disabled, localized loading placeholder in the submenu.
            menu.Items.Add(new MenuItem
            {
                Header = LocalizationManager.Instance.Get("AudioMixer_ApplicationsLoading"),
                IsEnabled = false
            });
        }

        // Runs even when no menu was stored, so bitmaps are released in every case.
        foreach (var bitmap in _applicationIcons)
            bitmap.Dispose();
        _applicationIcons.Clear();
    }

    private async void OnAddApplicationClick(object? sender, RoutedEventArgs e)
    {
        // The Tag is the target that CreateApplicationMenuItem stored on the item.
        if (e.Source is not MenuItem { Tag: ApplicationAudioTarget target } ||
            DataContext is not AudioMixerViewModel mixerVm)
        {
            return;
        }

        try
        {
            await mixerVm.AddApplicationAudioAsync(target);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("AddApplicationAudio", ex);
        }
    }

    /// <summary>
    /// The localized name is read before the call and passed as the new source's name; errors are
    /// swallowed.
    /// </summary>
    private async void OnAddSystemAudioClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AudioMixerViewModel mixerVm)
            return;

        var systemName = LocalizationManager.Instance.Get("AudioMixer_SystemAudioName");
        try
        {
            await mixerVm.AddSystemAudioAsync(systemName);
        }
        catch (Exception)
        {
        }
    }

    private async void OnAddDesktopAudioClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AudioMixerViewModel mixerVm)
            return;

        // As with microphones, the menu item's DataContext supplies the device, and exceptions are
        // swallowed inside this async void handler.
        if (e.Source is not MenuItem { DataContext: AudioDevice device })
            return;

        try
        {
            await mixerVm.AddDesktopAudioAsync(device);
        }
        catch (Exception)
        {
        }
    }
}
