/*
 * Lets the user pick a colour by placing a ColorPickerOverlay over the main window's RecordingArea
 * grid, awaiting its result and passing any picked colour to a callback. The overlay and the
 * button's active class are added before the wait and removed afterwards, whether picking returns
 * a colour, returns nothing or throws.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Effects;
using CallaVia.Studio.Controls.Properties;

namespace CallaVia.Studio.Controls.Properties;

public partial class CameraSettingsPanel : UserControl
{
    public static async System.Threading.Tasks.Task PickColorAsync(CallaVia.Studio.Domain.Elements.SceneElement cameraElement, Avalonia.Controls.Button button, System.Action<Avalonia.Media.Color> onColorPicked)
    {
        // Any exception, including one thrown by the callback, is caught below and the method
        // completes without reporting it.
        try
        {
            // 让控件布局完成
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Render);

            var app = Avalonia.Application.Current;
            // Outside a classic desktop lifetime, or with no main window or RecordingArea grid,
            // the method returns without showing an overlay or calling the callback.
            if (app?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                var window = desktop.MainWindow;
                if (window != null)
                {
                    // 查找 RecordingArea 容器
                    var recordingArea = window.FindControl<Avalonia.Controls.Grid>("RecordingArea");
                    if (recordingArea != null)
                    {
                        // 让窗口重新激活
                        window.Activate();

                        var overlay = new CallaVia.Studio.Controls.ColorPickerOverlay(recordingArea, cameraElement);
                        
                        // 开启 active 类
                        button?.Classes.Add("active");
                        
                        recordingArea.Children.Add(overlay);

                        try
                        {
                            var picked = await overlay.PickColorAsync();

                            // A null result means no colour was chosen, so the callback is
                            // skipped.
                            if (picked != null)
                            {
                                onColorPicked(picked.Value);
                            }
                        }
                        finally
                        {
                            // This runs even when awaiting the overlay throws, so the overlay is
                            // not left in the grid.
                            recordingArea.Children.Remove(overlay);
                            
                            // 移除 active 类
                            button?.Classes.Remove("active");
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
