/*
 * Code-behind for an image picker dialog. It tracks the AiImagePickerViewModel set as DataContext
 * and forwards list selections, the library tab switch, Enter in the stock query box and a chosen
 * local file into it. It closes the window when the view model raises RequestClose, and disposes
 * the view model when the window starts closing.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Automation;
using Avalonia.Platform.Storage;
using Avalonia.Data.Core;
using Avalonia.Styling;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.ViewModels.AiImages;

namespace CallaVia.Studio.Controls.Dialogs;

/// <summary>图像选择弹窗代码后置：关闭时释放视图模型。</summary>
public partial class AiImagePickerWindow : Window
{
    private AiImagePickerViewModel? _vm;

    /// <summary>初始化图片选择窗口代码。</summary>
    public AiImagePickerWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Closing += (_, _) => _vm?.Dispose();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribe from the previous view model first, so a replaced one can no longer close
        // this window; a DataContext of another type leaves _vm null.
        if (_vm is not null) _vm.RequestClose -= OnRequestClose;
        _vm = DataContext as AiImagePickerViewModel;
        if (_vm is not null) _vm.RequestClose += OnRequestClose;
    }

    private void OnVariantsSelectionChanged(object? sender, SelectionChangedEventArgs e) => Relay(sender);
    private void OnLibrarySelectionChanged(object? sender, SelectionChangedEventArgs e) => Relay(sender);
    private void OnStockSelectionChanged(object? sender, SelectionChangedEventArgs e) => Relay(sender);

    private void OnChromaBackgroundSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox list && list.SelectedItem is ChromaBackgroundPickerItemViewModel b)
            _vm?.SelectChromaBackground(b);
    }

    /// <summary>切换到"内置图片库"标签时按需加载列表。</summary>
    private async void OnSourceTabSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Index 1 is the built-in library tab; LoadLibraryIfNeededAsync decides whether a load is
        // actually needed.
        if (sender is TabControl tabs && tabs.SelectedIndex == 1 && _vm is not null)
            await _vm.LoadLibraryIfNeededAsync();
    }

    /// <summary>关键词框按 Enter = 点搜索。</summary>
    private void OnStockQueryKeyDown(object? sender, KeyEventArgs e)
    {
        // Handled is set only when the search can run, so otherwise Enter is left to other
        // handlers.
        if (e.Key == Key.Enter && _vm is not null && _vm.StockSearchCommand.CanExecute(null))
        {
            e.Handled = true;
            _vm.StockSearchCommand.Execute(null);
        }
    }

    /// <summary>本地文件选择。</summary>
    private async void OnChooseLocalFileClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Clicks are ignored while the view model reports it is busy.
        if (_vm is null || _vm.IsBusy) return;
        try
        {
            var storage = StorageProvider;
            var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = ResourceString("AiImg_SelectLocalTitle", "Select image"),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(ResourceString("AiImg_ImageFiles", "Images"))
                    {
                        // Select mode offers only still-image patterns; otherwise the wider image
                        // pattern list is used.
                        Patterns = _vm.IsSelectMode
                            ? MediaFileFormats.StillImagePatterns
                            : MediaFileFormats.ImagePatterns
                    }
                }
            });
            if (files.Count == 0) return;
            // A picked item with no local path is reported as a picker error rather than passed
            // on.
            var path = files[0].TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
            {
                _vm.ReportFilePickerError();
                return;
            }
            await _vm.ApplyLocalFileAsync(path);
        }
        catch (OperationCanceledException)
        {
            // 选择器被取消时忽略，不报错。
        }
        catch (Exception ex)
        {
            // Any other failure is logged and shown through the same error report as a missing
            // path.
            DiagnosticsLogger.Error("ImagePicker", ex);
            _vm.ReportFilePickerError();
        }
    }

    /// <summary>
    /// Shared by the variants, library and stock lists; a cleared selection or an item of another
    /// type is ignored.
    /// </summary>
    private void Relay(object? sender)
    {
        if (sender is ListBox list && list.SelectedItem is PickerImageItemViewModel item)
            _vm?.Select(item);
    }

    private void OnRequestClose() => Close();

    /// <summary>
    /// Falls back when there is no application, the key is missing, or the resource is not a
    /// string.
    /// </summary>
    private static string ResourceString(string key, string fallback) =>
        Avalonia.Application.Current?.FindResource(key) as string ?? fallback;
}
