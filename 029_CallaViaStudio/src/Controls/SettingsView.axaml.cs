/*
 * A settings panel that, on request from code or a handler, closes the window hosting it and opens
 * the teleprompter editor on the main window that owns that window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    public SettingsView(SettingsViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    internal void EditTeleprompterText()
    {
        OpenTeleprompterTool();
    }

    private void OnTeleprompterSettingsRequested(object? sender, EventArgs args)
    {
        OpenTeleprompterTool();
    }

    private void OpenTeleprompterTool()
    {
        // If the panel is not hosted in a window owned by a MainWindow, the request does nothing.
        if (TopLevel.GetTopLevel(this) is Window { Owner: MainWindow owner } settingsWindow)
        {
            settingsWindow.Close();
            owner.Activate();
            owner.OpenTeleprompterEditor();
        }
    }

}
