/*
 * Collects every settings section view model for the settings window and exposes them as an
 * ordered list of localized tabs with index-driven selection. Most sections come from the project
 * properties, and several are grouped into page records. It also keeps the output graph editor
 * bound to the current domain project. The constructor binds the first project, AttachDocument
 * swaps in another, and project property notifications refresh the graph or the audio routing.
 * Dispose unhooks the culture and project events, then disposes the graph view model and its live
 * controller.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Material.Icons;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using CallaVia.Studio.Controls.Properties;
using CallaVia.Studio.Effects;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Subtitles;
using CallaVia.Studio.ViewModels.Managers;
using CallaVia.Studio.ViewModels.OutputGraph;

namespace CallaVia.Studio.ViewModels;

public sealed class SettingsViewModel : BaseViewModel, IActiveDocumentConsumer, IDisposable
{
    public GeneralSettingsViewModel General { get; }
    public WorkstationSettingsViewModel Workstation { get; }
    public AccountSettingsViewModel Account { get; }
    public RecordSettingsViewModel Record { get; }
    public AudioSettingsViewModel Audio { get; }
    public DependenciesSettingsViewModel Dependencies { get; }
    public StreamingSettingsViewModel Streaming { get; }
    public Domain.Draw.DrawingSettings Drawing { get; }
    public VirtualCameraViewModel VirtualCamera { get; }
    public NdiOutputViewModel NdiOutput { get; }
    public AliceSettingsViewModel Alice { get; }
    public LicenseSettingsViewModel License { get; }
    public SubtitleSettingsViewModel Subtitles { get; }
    public KeyBindingsSettingsViewModel KeyBindings { get; }
    public LightControlViewModel Light { get; }
    public ProjectPropertiesViewModel Presentation { get; }
    public ProjectionManager Projection { get; }
    public AiIntegrationSettingsViewModel AiIntegration { get; }
    public GestureSettingsViewModel Gestures { get; }
    public UpdateSettingsViewModel Updates { get; }

    public GeneralSettingsPageViewModel GeneralPage { get; }
    public StudioSettingsPageViewModel StudioPage { get; }
    public InterfacesSettingsPageViewModel InterfacesPage { get; }
    public SmartDevicesSettingsPageViewModel SmartDevicesPage { get; }
    public OutputGraphViewModel OutputGraph { get; }

    /// <summary>
    /// BuildPages fixes the order, and both SelectedPageIndex and UpdatePageNames work by position,
    /// so reordering BuildPages changes which index maps to which page.
    /// </summary>
    public ObservableCollection<SettingsPage> Pages { get; }

    private object? _selectedPage;
    /// <summary>
    /// Starts at 0, which matches the constructor's selection of Pages[0].
    /// </summary>
    private int _selectedPageIndex;

    public int SelectedPageIndex
    {
        get => _selectedPageIndex;
        set
        {
            // Out-of-range values, such as -1 or 11 with eleven pages, are silently ignored and
            // leave the selection unchanged.
            if (value < 0 || value >= Pages.Count) return;
            // SelectedPage is refreshed only when the index actually changes; setting SelectedPage
            // directly does not move this index.
            if (SetProperty(ref _selectedPageIndex, value))
                SelectedPage = Pages[value].ViewModel;
        }
    }

    public object? SelectedPage
    {
        get => _selectedPage;
        set => SetProperty(ref _selectedPage, value);
    }

    public void SelectPage(object pageViewModel)
    {
        ArgumentNullException.ThrowIfNull(pageViewModel);

        // Matching is by reference, so an equal but different instance, such as a new page record
        // with the same members, is not found and leads to the ArgumentException below.
        for (int index = 0; index < Pages.Count; index++)
        {
            if (ReferenceEquals(Pages[index].ViewModel, pageViewModel))
            {
                SelectedPageIndex = index;
                return;
            }
        }
        throw new ArgumentException("The requested settings page is not registered.", nameof(pageViewModel));
    }

    /// <summary>
    /// Forwards to General, so both properties read and write the same value; this property raises
    /// no change notification of its own.
    /// </summary>
    public bool IsDarkTheme
    {
        get => General.IsDarkTheme;
        set => General.IsDarkTheme = value;
    }
    
    public SettingsViewModel(
        ProjectPropertiesViewModel projectProps,
        AudioSettingsViewModel audio,
        SubtitleSettingsViewModel subtitles,
        AiIntegrationSettingsViewModel aiIntegration,
        IRecordingService recording,
        UpdateSettingsViewModel updates,
        GeneralSettingsViewModel general,
        WorkstationSettingsViewModel workstation,
        AccountSettingsViewModel account,
        AliceSettingsViewModel alice,
        LicenseSettingsViewModel license,
        StreamDeckSettingsViewModel streamDeck,
        GestureSettingsViewModel gestures,
        LocalNetworkSettingsViewModel localNetwork,
        DependenciesSettingsViewModel? dependencies = null,
        WakeOnLanSettingsViewModel? wakeOnLan = null,
        AndroidTvSettingsViewModel? androidTv = null)
    {
        // When no dependencies view model is injected, one is built from three null arguments and
        // the subtitles instance.
        Dependencies = dependencies ?? new DependenciesSettingsViewModel(null, null, null, subtitles);
        General = general;
        Workstation = workstation;
        Account = account;
        Alice = alice;
        License = license;
        Gestures = gestures;
        // This check runs after the assignments above, so those already happened when a null
        // streamDeck throws.
        ArgumentNullException.ThrowIfNull(streamDeck);
        // The Record, Streaming, Drawing, VirtualCamera, NdiOutput, KeyBindings, Light and
        // Projection sections are read from projectProps rather than injected.
        Record = projectProps.RecordSettings;
        Audio = audio;
        Streaming = projectProps.StreamingSettings;
        Drawing = projectProps.DrawingSettings;
        VirtualCamera = projectProps.VirtualCamera;
        NdiOutput = projectProps.NdiOutput;
        Subtitles = subtitles;
        KeyBindings = projectProps.KeyBindingsSettings;
        Light = projectProps.LightControl;
        Presentation = projectProps;
        Projection = projectProps.Projection;
        AiIntegration = aiIntegration;
        Updates = updates;
        // The page records reuse the section instances assigned above. The local network, Stream
        // Deck, Wake-on-LAN and Android TV view models are reachable only through these pages.
        GeneralPage = new GeneralSettingsPageViewModel(General, Updates, Account, License);
        StudioPage = new StudioSettingsPageViewModel(Workstation, Gestures, Presentation, Projection);
        InterfacesPage = new InterfacesSettingsPageViewModel(NdiOutput, VirtualCamera, localNetwork);
        SmartDevicesPage = new SmartDevicesSettingsPageViewModel(Light, Alice, streamDeck, AiIntegration, Presentation, wakeOnLan, androidTv);

        // The first project comes from projectProps; AttachDocument may replace it later.
        _domainProject = projectProps.Project.Project;
        _liveController = new OutputGraphLiveController(
            recording,
            projectProps.RecordSettings,
            projectProps.StreamingSettings,
            projectProps.VirtualCamera,
            projectProps.NdiOutput,
            projectProps.Projection);
        // The graph view model starts on this project's graph and audio routing. The live
        // controller receives the recording service plus the record, streaming, camera, NDI and
        // projection sections.
        OutputGraph = new OutputGraphViewModel(_domainProject.OutputGraph, _liveController, _domainProject.AudioRouting);
        // Subscribed directly rather than through BindDomainProject, because the graph was already
        // built on this project.
        _domainProject.PropertyChanged += OnDomainProjectPropertyChanged;

        // Pages must exist before the selection below, which reads Pages[0].
        Pages = BuildPages();
        
        // Set through SelectedPage rather than the index, because the index already defaults to 0
        // and the index setter would see no change.
        SelectedPage = Pages[0].ViewModel;

        LocalizationManager.Instance.CultureChanged += UpdatePageNames;
    }

    public void AttachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The volatile read pairs with the Interlocked write in Dispose, so a disposed instance
        // refuses new documents.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _isDisposed) != 0, this);
        BindDomainProject(document.Project);
    }

    public void DetachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Only the currently bound project can be detached; a document whose project is not that
        // same instance throws.
        if (!ReferenceEquals(_domainProject, document.Project))
            throw new InvalidOperationException("Settings are not attached to the requested presentation document.");

        _domainProject.PropertyChanged -= OnDomainProjectPropertyChanged;
        // OutputGraph is not rebound here, and later project notifications are ignored until
        // AttachDocument binds another project.
        _domainProject = null;
    }

    private ObservableCollection<SettingsPage> BuildPages()
    {
        // Eleven tabs in fixed order. Each title comes from GetLocalized, which falls back to the
        // key itself; for example, a missing "Record" resource yields a tab titled Record.
        return new ObservableCollection<SettingsPage>
        {
            new SettingsPage(GetLocalized("General_Title") ?? "Общие", MaterialIconKind.CogOutline, GeneralPage),
            new SettingsPage(GetLocalized("Studio_Title") ?? "Студия", MaterialIconKind.MonitorStar, StudioPage),
            new SettingsPage(GetLocalized("Record"), MaterialIconKind.RecordCircleOutline, Record),
            new SettingsPage(GetLocalized("AudioSettings_Title") ?? "Audio", MaterialIconKind.SineWave, Audio),
            new SettingsPage(GetLocalized("Streaming"), MaterialIconKind.SatelliteUplink,  Streaming),
            new SettingsPage(GetLocalized("Interfaces_Title") ?? "Интерфейсы", MaterialIconKind.UsbPort, InterfacesPage),
            new SettingsPage(GetLocalized("SmartDevices_Title") ?? "Интеграции", MaterialIconKind.HomeAutomation, SmartDevicesPage),
            new SettingsPage(GetLocalized("Subtitles") ?? "Субтитры", MaterialIconKind.Subtitles, Subtitles),
            new SettingsPage(GetLocalized("Dependencies_Title"), MaterialIconKind.CubeOutline, Dependencies),
            new SettingsPage(GetLocalized("KeyBindings") ?? "Горячие клавиши", MaterialIconKind.Keyboard, KeyBindings),
            new SettingsPage(GetLocalized("OutputGraph_Title") ?? "Граф выходов", MaterialIconKind.GraphOutline, OutputGraph),
        };
    }

    private void UpdatePageNames()
    {
        // The rebuilt list wraps the same view model instances in new SettingsPage entries, so
        // SelectedPage still refers to a listed view model.
        var rebuilt = BuildPages();
        // Entries are replaced in place because Pages has no setter, and each assignment raises a
        // replace notification. The double bound keeps the loop within both lists if their counts
        // ever differ.
        for (int i = 0; i < rebuilt.Count && i < Pages.Count; i++)
            Pages[i] = rebuilt[i];
    }

    private CallaVia.Studio.Domain.Project.Project? _domainProject;
    private readonly OutputGraphLiveController _liveController;
    /// <summary>
    /// 0 while live and 1 after Dispose; it is an int so Interlocked and Volatile can operate on
    /// it.
    /// </summary>
    private int _isDisposed;

    private void OnDomainProjectPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignores notifications that arrive after Detach or Dispose cleared the project.
        if (_domainProject is null) return;
        // Only the OutputGraph and AudioRouting properties matter; any other property name falls
        // through and does nothing.
        if (e.PropertyName == nameof(Domain.Project.Project.OutputGraph))
        {
            OutputGraph.RebindGraph(_domainProject.OutputGraph);
            return;
        }
        if (e.PropertyName == nameof(Domain.Project.Project.AudioRouting))
        {
            OutputGraph.SetAudioRouting(_domainProject.AudioRouting);
        }
    }

    private void BindDomainProject(Domain.Project.Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Binding the same project again does nothing, so repeated AttachDocument calls neither
        // rebind the graph nor subscribe twice.
        if (ReferenceEquals(_domainProject, project))
            return;

        // The old project is unhooked first so its later notifications cannot overwrite the new
        // graph.
        if (_domainProject is not null)
            _domainProject.PropertyChanged -= OnDomainProjectPropertyChanged;

        _domainProject = project;
        // Graph and routing are pushed before subscribing, so the view reflects the new project
        // even if that project never raises a notification.
        OutputGraph.RebindGraph(project.OutputGraph);
        OutputGraph.SetAudioRouting(project.AudioRouting);
        _domainProject.PropertyChanged += OnDomainProjectPropertyChanged;
    }

    public void Dispose()
    {
        // Only the first call proceeds; any later call sees 1 and returns at once.
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
            return;

        LocalizationManager.Instance.CultureChanged -= UpdatePageNames;
        if (_domainProject is not null)
            _domainProject.PropertyChanged -= OnDomainProjectPropertyChanged;
        _domainProject = null;

        // The finally block disposes the live controller even when disposing the graph view model
        // throws. The graph goes first because it was constructed on that controller.
        try
        {
            OutputGraph.Dispose();
        }
        finally
        {
            _liveController.Dispose();
        }
    }
    
    /// <summary>
    /// Looks up the key in the running Avalonia application's resources for its current theme
    /// variant.
    /// </summary>
    private static string? GetLocalized(string key)
    {
        try
        {
            var app = Avalonia.Application.Current;
            // Text is returned only for a string resource. A missing application, a missing key or
            // a non-string resource falls through to returning the key.
            if (app?.Resources.TryGetResource(key, app.ActualThemeVariant, out var rv) == true && rv is string text)
                return text;
            return key;
        }
        catch
        {
            // Any exception during lookup also yields the key, so building the pages never fails
            // over a title.
            return key;
        }
    }
}
