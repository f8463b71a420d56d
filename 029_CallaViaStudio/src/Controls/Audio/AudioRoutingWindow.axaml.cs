/*
 * Hosts an audio routing view model as the window's data context, closes on Escape or the close
 * button, and disposes that view model once the window has closed.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CallaVia.Studio.ViewModels.Audio;

namespace CallaVia.Studio.Controls.Audio;

public partial class AudioRoutingWindow : Window
{
    private readonly AudioRoutingViewModel _viewModel;

    public AudioRoutingWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML is loaded before the data context is
    /// assigned.
    /// </summary>
    public AudioRoutingWindow(AudioRoutingViewModel viewModel)
        : this()
    {
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    protected override void OnClosed(EventArgs e)
    {
        // The null check covers windows built with the parameterless constructor, which leaves the
        // field unset.
        _viewModel?.Dispose();
        base.OnClosed(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Marking the key as handled stops Escape from reaching other handlers after the
            // window closes.
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
