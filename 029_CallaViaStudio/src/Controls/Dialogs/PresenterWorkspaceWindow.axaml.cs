using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

using CallaVia.Studio.Services.Mini.Scenarios.Desktop;

namespace CallaVia.Studio.Controls.Dialogs;

/// <summary>プレゼンシナリオプールを管理するウィンドウです。</summary>
public partial class PresenterWorkspaceWindow : Window
{
    /// <summary>
    /// Bound negated in the markup to disable the list and every action button, and positively to
    /// show the progress bar, so one flag locks the whole dialog during a run.
    /// </summary>
    public static readonly StyledProperty<bool> IsBusyProperty = AvaloniaProperty.Register<PresenterWorkspaceWindow, bool>(nameof(IsBusy), false);

    /// <summary>実行中に一覧、作成取込、行操作を停止します。</summary>
    public bool IsBusy
    {
        get => GetValue(IsBusyProperty);
        private set => SetValue(IsBusyProperty, value);
    }

    private readonly CancellationTokenSource _lifetime = new();
    private readonly MiniScenarioCatalog _catalog;
    private readonly Func<Window, MiniScenarioPoolSelection, Task> _execute;
    /// <summary>
    /// Starts completed so a close before the first run awaits nothing; each new run replaces it,
    /// and CloseCoreAsync awaits the latest.
    /// </summary>
    private Task _operation = Task.CompletedTask;
    private Task? _closeTask;
    private bool _closeRequested;
    private bool _closed;

    /// <summary>
    /// Avalonia's XAML loader and designer need this public parameterless constructor.
    /// </summary>
    public PresenterWorkspaceWindow()
    {
        InitializeComponent();
    }

    internal PresenterWorkspaceWindow(MiniScenarioCatalog catalog, Func<Window, MiniScenarioPoolSelection, Task> execute)
    {
        _catalog = catalog;
        _execute = execute;
        InitializeComponent();
        DataContext = this;
        UpdateActions();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // The list is only loaded once the window is open; a null selection skips the action and
        // just refreshes.
        _operation = RunAsync(null);
    }

    private void OnScenarioAction(object? sender, RoutedEventArgs e)
    {
        // Buttons are disabled while busy, but a click already queued can still arrive, so the
        // busy and close flags are checked again here.
        if (IsBusy || _closeRequested || sender is not Control { Tag: string tag } || !Enum.TryParse(tag, out MiniScenarioPoolAction action))
            return;
        var selected = ScenarioList.SelectedItem as MiniScenarioCatalogEntry;
        if ((action is MiniScenarioPoolAction.Edit or MiniScenarioPoolAction.ExportText or MiniScenarioPoolAction.Activate) && selected?.IsAvailable != true)
            return;
        if (action == MiniScenarioPoolAction.Delete && selected is null)
            return;
        _operation = RunAsync(new MiniScenarioPoolSelection(action, selected?.Path));
    }

    private async Task RunAsync(MiniScenarioPoolSelection? selection)
    {
        IsBusy = true;
        OperationError.Text = string.Empty;
        try
        {
            // Captured before the action runs so the same entry can be reselected after the
            // refresh, falling back to the active entry.
            string? selectedPath = (ScenarioList.SelectedItem as MiniScenarioCatalogEntry)?.Path;
            if (selection is not null)
            {
                await _execute(this, selection).ConfigureAwait(true);
            }
            var entries = await _catalog.RefreshAsync(_lifetime.Token).ConfigureAwait(true);
            // After a close request the refreshed entries are dropped so the list is never touched
            // while the window is closing.
            if (_closeRequested)
            {
                return;
            }
            ScenarioList.ItemsSource = entries;
            ScenarioList.SelectedItem = entries.FirstOrDefault(entry => entry.Path == selectedPath) ?? entries.FirstOrDefault(entry => entry.IsActive);
            UpdateActions();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            OperationError.Text = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OnScenarioSelectionChanged(object? sender, SelectionChangedEventArgs e)
        => UpdateActions();

    private void UpdateActions()
    {
        // Called from the constructor and on selection changes; the null check skips the update
        // while the named controls are not yet assigned.
        if (ApplyScenarioButton is null)
        {
            return;
        }
        var selected = ScenarioList.SelectedItem as MiniScenarioCatalogEntry;
        bool available = selected?.IsAvailable == true;
        EditScenarioButton.IsEnabled = ExportScenarioButton.IsEnabled = available;
        ApplyScenarioButton.IsEnabled = available;
        DeleteScenarioButton.IsEnabled = selected is not null;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (IsBusy)
        {
            // Closing is deferred until the running task ends; CloseAsync then calls Close again,
            // which passes once IsBusy is false.
            e.Cancel = true;
            _ = CloseAsync();
        }
        base.OnClosing(e);
    }

    internal Task CloseAsync()
        => _closeTask ??= CloseCoreAsync();

    private async Task CloseCoreAsync()
    {
        if (_closed)
        {
            return;
        }
        _closeRequested = true;
        _lifetime.Cancel();
        // Waits for the running task so Close and the disposal of _lifetime in OnClosed happen
        // only after it finishes.
        await _operation;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        _lifetime.Dispose();
        base.OnClosed(e);
    }
}
