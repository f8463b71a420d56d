using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Layout;

public partial class RightPanel : UserControl
{
    /// <summary>Page "Панель свойств" — <c>Свойства</c> + <c>Телесуфлёр</c>.</summary>
    internal const int PropertiesTabIndex = 0;

    /// <summary>Page "Панель свойств" — <c>Внешний вид</c>.</summary>
    internal const int AppearanceTabIndex = 1;

    private readonly TabControl _tabs;
    private readonly Control[] _pages;

    /// <summary>
    /// Панель может переключить сам себя программно (например, при активации инструмента
    /// «Телесуфлёр»). Держим ссылку на ViewModel, чтобы откреплять подписку при Unload.
    /// </summary>
    private MainViewModel? _viewModel;

    public RightPanel()
    {
        InitializeComponent();

        _tabs = this.FindControl<TabControl>("RightTabs")
            ?? throw new System.InvalidOperationException("RightPanel: нет RightTabs.");
        _pages = new Control[]
        {
            this.FindControl<Control>("PropertiesTab")
                ?? throw new System.InvalidOperationException("RightPanel: нет PropertiesTab."),
            this.FindControl<Control>("AppearanceTab")
                ?? throw new System.InvalidOperationException("RightPanel: нет AppearanceTab."),
        };

        // The index is set before the SelectionChanged handler is attached, so ApplyActiveTab is
        // called explicitly afterwards to hide the Appearance page at startup.
        _tabs.SelectedIndex = PropertiesTabIndex;
        _tabs.SelectionChanged += (_, _) => ApplyActiveTab();
        ApplyActiveTab();

        // Подписываем панель на активацию инструментов. Если ViewModel ещё не привязан
        // в момент инициализации — переподпишемся в Loaded.
        DataContextChanged += (_, _) => ObserveViewModel();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        ObserveViewModel();
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged -= OnToolChanged;
        }
        _viewModel = null;
        base.OnUnloaded(e);
    }

    private void ObserveViewModel()
    {
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged -= OnToolChanged;
        }
        // Subscribes only while loaded, so a DataContext change before Loaded or after Unloaded
        // leaves no handler attached; the old handler is always detached first, so repeated calls
        // never double-subscribe.
        _viewModel = IsLoaded ? DataContext as MainViewModel : null;
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged += OnToolChanged;
        }

        // If the teleprompter tool is already on when the view model is attached, no
        // PropertyChanged event will come, so the Properties tab is forced here.
        if (_viewModel?.IsTeleprompterToolActive == true)
        {
            ActiveTabIndex = PropertiesTabIndex;
        }
    }

    private void OnToolChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.IsTeleprompterToolActive))
        {
            return;
        }
        // Активирован инструмент «Телесуфлёр» → переключаем вкладку «Свойства».
        if (_viewModel?.IsTeleprompterToolActive == true)
        {
            ActiveTabIndex = PropertiesTabIndex;
        }
    }

    /// <summary>Индекс активной page панели (0 — «Свойства», 1 — «Внешний вид»).</summary>
    public int ActiveTabIndex
    {
        get => _tabs.SelectedIndex;
        // Out-of-range values are clamped to 0..1, so -1 selects Properties and 5 selects
        // Appearance; the panel never ends up with no selected page.
        set => _tabs.SelectedIndex = System.Math.Clamp(value, PropertiesTabIndex, AppearanceTabIndex);
    }

    /// <summary>Перейти на вкладку «Свойства» и сфокусироваться на поле текста телесуфлёра
    /// (инструмент «Телесуфлёр» — «у вас сразу» текст и настройки: один шаг к вводу).</summary>
    internal void FocusTeleprompterText()
    {
        // The tab is switched first so the teleprompter page is visible before focus is requested.
        ActiveTabIndex = PropertiesTabIndex;
        TeleprompterPanel.FocusTeleprompterSettings();
    }

    private void ApplyActiveTab()
    {
        // Strict two-tab navigation: только activeTab видим; inactive — IsVisible=false,
        // иначе оба могут рендериться одновременно.
        var active = _tabs.SelectedIndex;
        for (var i = 0; i < _pages.Length; i++)
        {
            // A SelectedIndex of -1 matches no page, so both pages are hidden until a tab is
            // selected.
            _pages[i].IsVisible = i == active;
        }
    }
}
