/*
 * Builds the panel's visual tree in code: deferred resources, row styles, a header showing
 * FilterChain.Count beside a "+" flyout of filter presets, and an ItemsControl over FilterChain
 * with a hint shown when the count is zero. Preset parameters travel as comma-separated strings in
 * each MenuItem.Tag.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Audio.Filters;

namespace CallaVia.Studio.Controls.Audio;

/// <summary>AudioFiltersPanel 控件：clip 级 audio filter chain 的列表与"添加 filter"菜单。
///
/// - 顶部 header：标题 + 当前 filter 数量 + "+" 按钮（MenuFlyout 内含 Gain / Noise Gate / Compressor /
///   三段 EQ / Denoise 及各自预设，预设参数放在 MenuItem.Tag 中）。
/// - 下方 ItemsControl（ItemsSource 绑定 FilterChain）：每行一个 IAudioFilter；chain 为空时显示提示文字。
/// </summary>
public partial class AudioFiltersPanel : UserControl
{
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        UseLayoutRounding = true;
        if (Resources is ResourceDictionary resources)
        {
            resources.AddDeferred("DenoiseBackendDisplay", BuildDenoiseBackendDisplay);
            resources.AddDeferred("SidechainSelection", BuildSidechainSelection);
        }

        Styles.Add(new Style(x => x.OfType<Border>().Class("filter-row").Class("bypassed"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.55) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("param-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedColor")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("param-value"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontFamilyProperty, new FontFamily("Consolas, Courier New, monospace")),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ForegroundLeadColor")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MinWidthProperty, 48d),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right)
            }
        });
        Styles.Add(new Style(x => x.OfType<CompressorMeter>().Class("compressor-meter"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 16d),
                new Setter(Layoutable.MarginProperty, new Thickness(6, 4, 6, 4)),
                new Setter(CompressorMeter.TrackBrushProperty, new DynamicResourceExtension("BorderColor")),
                new Setter(CompressorMeter.FillBrushProperty, new DynamicResourceExtension("SuccessColor")),
                new Setter(CompressorMeter.OverBrushProperty, new DynamicResourceExtension("WarningColor")),
                new Setter(CompressorMeter.MarkerBrushProperty, new DynamicResourceExtension("ForegroundColor"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Slider>().Class("param-slider"))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MinHeightProperty, 44d),
                new Setter(Layoutable.MarginProperty, new Thickness(6, 0, 6, 0))
            }
        });

        // 顶部 header：标题 + 数量 + "+" 按钮
        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new DynamicResourceExtension("AudioFilters_Header"));
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ForegroundLeadColor"));

        var filterCount = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        filterCount.Bind(TextBlock.TextProperty, new Binding("FilterChain.Count") { StringFormat = "({0})" });
        filterCount.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedColor"));

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titlePanel, 0);
        titlePanel.Children.Add(title);
        titlePanel.Children.Add(filterCount);

        var noiseGateItem = CreateMenuItem("AudioFilters_AddNoiseGate");
        noiseGateItem.Items.Add(CreatePresetItem("AudioFilters_NoiseGate_PresetDefault", "-26,-32", OnAddNoiseGatePresetClick));
        noiseGateItem.Items.Add(CreatePresetItem("AudioFilters_NoiseGate_PresetQuiet", "-35,-45", OnAddNoiseGatePresetClick));
        noiseGateItem.Items.Add(CreatePresetItem("AudioFilters_NoiseGate_PresetAggressive", "-20,-30", OnAddNoiseGatePresetClick));
        noiseGateItem.Items.Add(CreatePresetItem("AudioFilters_NoiseGate_PresetBroadcast", "-45,-55", OnAddNoiseGatePresetClick));

        var compressorItem = CreateMenuItem("AudioFilters_AddCompressor");
        compressorItem.SubmenuOpened += OnCompressorPresetsOpened;
        compressorItem.Items.Add(CreatePresetItem("AudioFilters_Compressor_PresetDucking", "ducking", OnAddDuckingCompressorClick));
        compressorItem.Items.Add(CreatePresetItem("AudioFilters_Compressor_PresetDefault", "10,-18,6,60,0", OnAddCompressorPresetClick));
        compressorItem.Items.Add(CreatePresetItem("AudioFilters_Compressor_PresetVoiceGentle", "3,-20,15,150,3", OnAddCompressorPresetClick));
        compressorItem.Items.Add(CreatePresetItem("AudioFilters_Compressor_PresetVoiceAggressive", "6,-16,5,80,3", OnAddCompressorPresetClick));
        compressorItem.Items.Add(CreatePresetItem("AudioFilters_Compressor_PresetLimiter", "20,-6,1,50,0", OnAddCompressorPresetClick));

        var eqItem = CreateMenuItem("AudioFilters_AddThreeBandEq");
        eqItem.Items.Add(CreatePresetItem("AudioFilters_Eq_PresetFlat", "0,0,0", OnAddEqPresetClick));
        eqItem.Items.Add(CreatePresetItem("AudioFilters_Eq_PresetWarmVoice", "3,0,-2", OnAddEqPresetClick));
        eqItem.Items.Add(CreatePresetItem("AudioFilters_Eq_PresetBrightVoice", "-2,1,4", OnAddEqPresetClick));
        eqItem.Items.Add(CreatePresetItem("AudioFilters_Eq_PresetDeMud", "-4,0,0", OnAddEqPresetClick));
        eqItem.Items.Add(CreatePresetItem("AudioFilters_Eq_PresetTelephone", "-20,6,-20", OnAddEqPresetClick));

        var gainItem = CreateMenuItem("AudioFilters_AddGain");
        gainItem.Click += OnAddGainClick;

        var addFilterFlyout = new MenuFlyout();
        addFilterFlyout.Items.Add(gainItem);
        addFilterFlyout.Items.Add(noiseGateItem);
        addFilterFlyout.Items.Add(compressorItem);
        addFilterFlyout.Items.Add(eqItem);
        addFilterFlyout.Items.Add(CreatePresetItem("AudioFilters_AddDenoise", null, OnAddDenoiseClick));

        var addFilterButton = new Button
        {
            Name = "AddFilterButton",
            ClickMode = ClickMode.Press,
            Padding = new Thickness(6, 2, 6, 2),
            MinWidth = 44,
            MinHeight = 44,
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Flyout = addFilterFlyout,
            Content = "+"
        };
        Grid.SetColumn(addFilterButton, 1);
        nameScope.Register("AddFilterButton", addFilterButton);
        addFilterButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("AudioFilters_Add"));
        addFilterButton.Bind(AutomationProperties.NameProperty, new DynamicResourceExtension("AudioFilters_Add"));
        addFilterButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ForegroundLeadColor"));

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(titlePanel);
        header.Children.Add(addFilterButton);

        // filter 列表 + 空状态提示
        var emptyHint = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4)
        };
        emptyHint.Bind(TextBlock.TextProperty, new DynamicResourceExtension("AudioFilters_Empty"));
        emptyHint.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedColor"));
        emptyHint.Bind(Visual.IsVisibleProperty, new Binding("!FilterChain.Count"));

        var filterList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<IAudioFilter>(BuildFilterRow)
        };
        filterList.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilterChain"));
        filterList.Styles.Add(new Style(x => x.OfType<ItemsControl>().Child().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch) }
        });

        var listPanel = new StackPanel { Spacing = 4 };
        listPanel.Children.Add(emptyHint);
        listPanel.Children.Add(filterList);

        var root = new StackPanel { Spacing = 8 };
        root.Children.Add(header);
        root.Children.Add(listPanel);
        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static MenuItem CreateMenuItem(string headerKey)
    {
        var item = new MenuItem();
        item.Bind(MenuItem.HeaderProperty, new DynamicResourceExtension(headerKey));
        return item;
    }

    /// <summary>带 Tag 预设参数、点击事件与 "_Hint" 提示的菜单项。</summary>
    private static MenuItem CreatePresetItem(string headerKey, string? tag, EventHandler<RoutedEventArgs> click)
    {
        var item = CreateMenuItem(headerKey);
        // The Denoise entry passes null, so its Tag is left unset.
        if (tag is not null)
        {
            item.Tag = tag;
        }
        item.Click += click;
        // The tooltip key is built from the header key, so AudioFilters_Eq_PresetFlat gives
        // AudioFilters_Eq_PresetFlat_Hint.
        item.Bind(ToolTip.TipProperty, new DynamicResourceExtension(headerKey + "_Hint"));
        return item;
    }
}
