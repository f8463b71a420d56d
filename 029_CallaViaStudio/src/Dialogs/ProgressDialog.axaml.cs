/*
 * Shows progress that callers may update from any thread: SetStatus and UpdateProgress run
 * directly on the UI thread and are posted to it otherwise. Closing the window or pressing Cancel
 * goes through RequestCancellation, which raises CancellationRequested. With
 * WaitForCompletionOnCancel set, the window also stays open, shows a cancelling status and waits
 * for Complete to close it. The _completed and _cancellationRequested flags drop updates that
 * arrive too late.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Dialogs;

public partial class ProgressDialog : Window
{
    private ProgressBar? _progressBar;
    private TextBlock? _progressTextBlock;
    private TextBlock? _titleTextBlock;
    private bool _completed;
    private bool _cancellationRequested;
    /// <summary>
    /// When true, closing is vetoed until Complete, Escape cancels, and repeat cancellation
    /// requests are ignored.
    /// </summary>
    private bool _waitForCompletionOnCancel;
    private bool _documentLayout;

    public bool WaitForCompletionOnCancel
    {
        get => _waitForCompletionOnCancel;
        set => _waitForCompletionOnCancel = value;
    }

    public event EventHandler? CancellationRequested;

    public void UseDocumentLayout()
    {
        // Also switches the progress text to the slide-count format.
        _documentLayout = true;

        if (_titleTextBlock is not null)
            _titleTextBlock.IsVisible = false;

        var cancelBtn = this.FindControl<Button>("CancelButton");
        if (cancelBtn is not null)
            cancelBtn.IsVisible = false;

        // NaN clears any fixed height so that SizeToContent can size the window to its content.
        Height = double.NaN;
        SizeToContent = SizeToContent.Height;
        WaitForCompletionOnCancel = true;
    }

    public ProgressDialog()
    {
        InitializeComponent();
        _progressBar = this.FindControl<ProgressBar>("ProgressBar");
        _progressTextBlock = this.FindControl<TextBlock>("ProgressTextBlock");
        _titleTextBlock = this.FindControl<TextBlock>("TitleTextBlock");
    }

    public void SetTitle(string title)
    {
        Title = title;
        Dispatcher.UIThread.Post(() =>
        {
            if (_titleTextBlock != null)
                _titleTextBlock.Text = title;
        });
    }

    public void SetStatus(string status, bool? isIndeterminate = null)
    {
        if (Dispatcher.UIThread.CheckAccess())
            ApplyStatus();
        else
            Dispatcher.UIThread.Post(ApplyStatus);

        void ApplyStatus()
        {
            // Status is still applied after cancellation so the cancelling message can appear, but
            // never after completion.
            if (_completed) return;
            if (isIndeterminate.HasValue && _progressBar != null)
                _progressBar.IsIndeterminate = isIndeterminate.Value;
            if (_progressTextBlock != null)
                _progressTextBlock.Text = status;
        }
    }

    public void UpdateProgress(int current, int total)
    {
        if (Dispatcher.UIThread.CheckAccess())
            ApplyProgress();
        else
            Dispatcher.UIThread.Post(ApplyProgress);

        void ApplyProgress()
        {
            // Suppressed once cancelling, so progress counts do not overwrite the cancelling
            // status.
            if (_completed || _cancellationRequested) return;
            if (_progressBar != null)
            {
                // A total of zero or less shows an indeterminate bar with the preparing text;
                // current 3 of total 12 gives 25 percent.
                _progressBar.IsIndeterminate = total <= 0;
                _progressBar.Value = total > 0 ? (current / (double)total) * 100.0 : 0.0;
            }
            if (_progressTextBlock != null)
                _progressTextBlock.Text = total > 0
                    ? string.Format(
                        LocalizationManager.Instance.Get(_documentLayout ? "Document_ProgressSlideCount" : "Import_ProgressCount"),
                        current, total)
                    : LocalizationManager.Instance.Get("Import_Preparing");
        }
    }

    public void Complete()
    {
        // Set before Close so that OnClosing lets the window close without raising cancellation.
        _completed = true;
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_completed)
        {
            // Without waiting mode the close proceeds, and the event is raised as well.
            if (WaitForCompletionOnCancel)
                e.Cancel = true;
            RequestCancellation();
        }
        base.OnClosing(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (WaitForCompletionOnCancel && e.Key == Key.Escape)
        {
            RequestCancellation();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    private void RequestCancellation()
    {
        // Repeat requests are ignored only in waiting mode; without it, each call raises the event
        // again.
        if (_completed || (WaitForCompletionOnCancel && _cancellationRequested))
            return;

        if (WaitForCompletionOnCancel)
        {
            _cancellationRequested = true;
            var cancelBtn = this.FindControl<Button>("CancelButton");
            if (cancelBtn is not null)
                cancelBtn.IsEnabled = false;
            SetStatus(LocalizationManager.Instance.Get("Progress_Cancelling"));
        }

        CancellationRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        RequestCancellation();
    }
}
