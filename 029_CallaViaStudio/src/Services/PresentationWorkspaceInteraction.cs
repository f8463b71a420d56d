/*
 * Handles the user-facing prompts for presentation documents: a save-path dialog through
 * IFileDialogService, and a modal Save / Don't save / Cancel dialog whose button choice becomes a
 * CloseDocumentDecision. The owner window is requested from a factory each time the close prompt
 * is shown. A cancellation token that fires while the prompt is open closes it as Cancel, with the
 * close marshalled onto the UI thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

/// <summary>
/// Save-As prompt and dirty-document close dialog for the presentation workspace.
/// </summary>
public sealed class PresentationWorkspaceInteraction
    : IPresentationWorkspaceInteraction
{
    private readonly IFileDialogService _fileDialogs;
    /// <summary>
    /// This is called at each prompt rather than stored, so the window does not need to exist when
    /// this object is constructed.
    /// </summary>
    private readonly Func<Window?> _ownerFactory;

    public PresentationWorkspaceInteraction(
        IFileDialogService fileDialogs,
        Func<Window?> ownerFactory)
    {
        _fileDialogs = fileDialogs
            ?? throw new ArgumentNullException(nameof(fileDialogs));
        _ownerFactory = ownerFactory
            ?? throw new ArgumentNullException(nameof(ownerFactory));
    }

    /// <summary>
    /// The document is only checked for null. The dialog title, the default extension "vlsp" and
    /// the filters, which include an all-files entry, do not depend on it.
    /// </summary>
    public Task<string?> ChooseSavePathAsync(
        PresentationDocumentSession document,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        cancellationToken.ThrowIfCancellationRequested();
        return _fileDialogs.ShowSaveDialogAsync(
            "Сохранить презентацию",
            "vlsp",
            [("CallaVia Презентация", "vlsp"), ("Все файлы", "*")]);
    }

    public async Task<CloseDocumentDecision> ConfirmCloseAsync(
        PresentationDocumentSession document,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        cancellationToken.ThrowIfCancellationRequested();

        // A null owner fails here with a descriptive message before any dialog is built.
        var owner = _ownerFactory()
            ?? throw new InvalidOperationException(
                "Main window is unavailable for the dirty-document close prompt.");
        var dialog = new DirtyDocumentCloseDialog(document.Title);
        // The dialog is passed as state to a static callback, so nothing is captured. The callback
        // may run on any thread, which is why it dispatches. Disposing the registration when the
        // method returns stops later cancellations from touching a closed dialog.
        using var cancellationRegistration = cancellationToken.Register(
            static state =>
            {
                var currentDialog = (DirtyDocumentCloseDialog)state!;
                DispatchCancellation(currentDialog.Cancel);
            },
            dialog);
        // The result is the value passed to Close. Closing the window without a button yields the
        // enum's default value.
        return await dialog.ShowDialog<CloseDocumentDecision>(owner);
    }

    /// <summary>
    /// On the UI thread the action runs inline. From other threads it is posted at Send priority,
    /// ahead of normal queued work, and the caller does not wait for it.
    /// </summary>
    internal static void DispatchCancellation(Action cancel)
    {
        ArgumentNullException.ThrowIfNull(cancel);
        if (Dispatcher.UIThread.CheckAccess())
            cancel();
        else
            Dispatcher.UIThread.Post(cancel, DispatcherPriority.Send);
    }

    /// <summary>
    /// Each button closes the window with its own decision. Cancel is public so the token callback
    /// can close the dialog the same way.
    /// </summary>
    private sealed class DirtyDocumentCloseDialog : Window
    {
        public DirtyDocumentCloseDialog(string documentTitle)
        {
            Title = "Несохранённые изменения";
            Width = 520;
            // The width stays fixed while the height follows the content, so a long wrapped title
            // makes the dialog taller.
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var save = CreateButton("Сохранить", "Сохранить изменения", OnSaveClick);
            var discard = CreateButton("Не сохранять", "Закрыть без сохранения", OnDiscardClick);
            var cancel = CreateButton("Отмена", "Отменить закрытие", OnCancelClick);

            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 18,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Сохранить изменения в «" + documentTitle + "» перед закрытием?",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    },
                    new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 8,
                        Children = { save, discard, cancel },
                    },
                },
            };
        }

        public void Cancel() => Close(CloseDocumentDecision.Cancel);

        private static Button CreateButton(
            string content,
            string accessibleName,
            EventHandler<Avalonia.Interactivity.RoutedEventArgs> handler)
        {
            var button = new Button
            {
                Content = content,
                MinWidth = 100,
            };
            // The automation name gives assistive technology a longer description than the short
            // visible label.
            Avalonia.Automation.AutomationProperties.SetName(button, accessibleName);
            button.Click += handler;
            return button;
        }

        private void OnSaveClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(CloseDocumentDecision.Save);
        }

        private void OnDiscardClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(CloseDocumentDecision.Discard);
        }

        private void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(CloseDocumentDecision.Cancel);
        }
    }
}
