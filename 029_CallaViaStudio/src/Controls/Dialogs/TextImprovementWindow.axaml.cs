/*
 * Dialog that starts its view model's work once shown, closes when the view model raises
 * RequestClose, and cancels in-flight work while closing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using CallaVia.Studio.ViewModels.AiText;

namespace CallaVia.Studio.Controls.Dialogs;

public partial class TextImprovementWindow : Window
{
    private TextImprovementViewModel? _vm;

    public TextImprovementWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Opened += OnOpened;
        Closing += (_, _) => _vm?.CancelInFlight();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhook the old view model so a replaced DataContext can no longer close this window.
        if (_vm is not null) _vm.RequestClose -= OnRequestClose;
        _vm = DataContext as TextImprovementViewModel;
        if (_vm is not null) _vm.RequestClose += OnRequestClose;
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        // Runs only if DataContext was set before the window opened.
        if (_vm is not null) await _vm.RunAsync();
    }

    private void OnRequestClose() => Close();
}
