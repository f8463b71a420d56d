/*
 * Edits an NdiSourceProperties object taken from the DataContext through two combo boxes, one
 * listing discovered sources and one choosing bandwidth. On load the panel subscribes to the bound
 * object's PropertyChanged and to the discovery service's SourcesChanged, and on unload it removes
 * both handlers. Both callbacks are posted to the UI thread and act only while the panel is
 * loaded. Rebind pushes model values into the controls and then refreshes the source list, while
 * the selection handlers write user choices back to the model, with the shared _syncing flag
 * separating the two directions.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Helpers;
using CallaVia.Studio.Ndi;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// NDI source 专用属性面板。「源名称」绑 <see cref="NdiSourceProperties.SourceName"/>。
///
/// 下拉的「源」来自 App 级 INdiDiscoveryService；SourcesChanged 回调一律派到
/// Avalonia UI 线程刷新。
/// </summary>
public partial class NdiSourcePropertiesPanel : UserControl
{
    private INdiDiscoveryService? _discovery;
    private bool _syncing;
    private bool _isLoaded;
    /// <summary>
    /// Needed because _discovery is kept across unloads, so a second OnLoaded on the same panel
    /// must not add the handler twice.
    /// </summary>
    private bool _isSubscribed;
    private NdiSourceProperties? _boundProperties;
    public NdiSourcePropertiesPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        var stretch = this.FindControl<ComboBox>("StretchCombo");
        if (stretch != null)
            stretch.ItemsSource = DomainConverters.StretchOptions;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        _isLoaded = true;
        // Done here because OnDataContextChanged ignores changes made before the panel is loaded.
        AttachProperties(DataContext as NdiSourceProperties);
        Attach();
        Rebind();
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        _isLoaded = false;
        // Passing null removes the PropertyChanged handler, so a model that outlives the panel
        // stops calling into it.
        AttachProperties(null);
        if (_isSubscribed && _discovery != null)
        {
            _discovery.SourcesChanged -= OnSourcesChanged;
            _isSubscribed = false;
        }
        base.OnUnloaded(e);
    }

    /// <summary>
    /// 依赖 App 级 INdiDiscoveryService。取得后 Start()、订阅增量；没有发现服务
    /// （App.Services 尚未就绪/服务缺失）时面板仅保留当前源一条保底项。
    /// </summary>
    private void Attach()
    {
        _discovery ??= App.Services?.GetService(typeof(INdiDiscoveryService)) as INdiDiscoveryService;
        if (_discovery == null)
        {
            PopulateSources();
            return;
        }

        _discovery.Start();
        if (!_isSubscribed)
        {
            _discovery.SourcesChanged += OnSourcesChanged;
            _isSubscribed = true;
        }
        PopulateSources();
    }

    private void OnSourcesChanged()
    {
        // 发现线程回调：Avalonia ComboBox 只能在 UI 线程建/改
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Posted work can run after unload, so this check skips refreshes that arrive late.
            if (_isLoaded && _isSubscribed)
                PopulateSources();
        });
    }
    /// <summary>把「发现到的源」填进下拉，并保留当前已选（哪怕此刻不在发现列表内），避免
    /// 刷新把选择刷丢。</summary>
    private void PopulateSources()
    {
        var p = DataContext as NdiSourceProperties;
        var current = p?.SourceName ?? string.Empty;

        _syncing = true;
        // Copying into a new list lets the fallback insert below change only the combo's items.
        var items = new List<NdiSourceInfo>(_discovery?.Sources ?? Array.Empty<NdiSourceInfo>());
        NdiSourceInfo? selected = null;
        foreach (var it in items)
        {
            if (it.Name == current)
            {
                selected = it;
                break;
            }
        }

        // 当前条目不在发现列表（刚删未刷/对端离线）→ 保底插入一条，保持选择不丢
        if (selected == null && !string.IsNullOrWhiteSpace(current))
        {
            // Example: if SourceName is "CAM-1" and discovery reports two other sources, the combo
            // shows three items with "CAM-1" first and selected.
            selected = new NdiSourceInfo(current);
            items.Insert(0, selected.Value);
        }

        SourcesCombo.ItemsSource = items;
        // When the current name is blank, selected stays null and the selection is cleared.
        SourcesCombo.SelectedItem = selected;
        _syncing = false;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (!_isLoaded)
        {
            return;
        }

        AttachProperties(DataContext as NdiSourceProperties);
        Rebind();
    }

    private void AttachProperties(NdiSourceProperties? properties)
    {
        // Returning on the same instance keeps the handler from being attached twice.
        if (ReferenceEquals(_boundProperties, properties))
        {
            return;
        }

        if (_boundProperties != null)
        {
            _boundProperties.PropertyChanged -= OnBoundPropertiesChanged;
        }

        _boundProperties = properties;
        if (_boundProperties != null)
        {
            _boundProperties.PropertyChanged += OnBoundPropertiesChanged;
        }
    }

    private void OnBoundPropertiesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var properties = sender as NdiSourceProperties;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The reference check drops events from an object that was replaced before this post
            // ran.
            if (_isLoaded && ReferenceEquals(_boundProperties, properties))
            {
                Rebind();
            }
        });
    }

    /// <summary>
    /// 把 DataContext 上现有的「源名/带宽」反显出来；期间置 _syncing，
    /// 避免选择变化被当作用户操作回写。
    /// </summary>
    private void Rebind()
    {
        if (DataContext is not NdiSourceProperties p)
            return;
        _syncing = true;
        // Only LowestBandwidth maps to index 1; Highest and any other stored integer show as index
        // 0.
        BandwidthCombo.SelectedIndex = p.Bandwidth == (int)NdiBandwidth.LowestBandwidth ? 1 : 0;
        _syncing = false;
        // 同时刷新源表，让 SourceName 的新值（外部改了）也反显到 combo 选中态
        PopulateSources();
    }

    private void OnSourceSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncing)
            return;
        // A null SelectedItem fails the pattern, so clearing the list never blanks SourceName.
        if (DataContext is NdiSourceProperties p
            && SourcesCombo.SelectedItem is NdiSourceInfo info)
            p.SourceName = info.Name;
    }

    private void OnBandwidthChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncing)
            return;
        if (DataContext is NdiSourceProperties p)
            p.Bandwidth = (int)(BandwidthCombo.SelectedIndex == 1
                ? NdiBandwidth.LowestBandwidth
                : NdiBandwidth.Highest);
    }

    private void OnRefreshClick(object? sender, RoutedEventArgs e)
    {
        // Refresh only re-reads the service's current Sources and rebuilds the combo; it does not
        // restart discovery.
        PopulateSources();
    }

    private void OnNdiWebsiteClick(object sender, RoutedEventArgs e)
    {
        // If no system service is registered, the click does nothing.
        if (App.Services?.GetService(typeof(CallaVia.Studio.Services.ISystemService))
            is CallaVia.Studio.Services.ISystemService sys)
            sys.OpenUrl("https://ndi.video");
    }
}
