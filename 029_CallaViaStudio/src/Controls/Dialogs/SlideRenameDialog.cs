using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace CallaVia.Studio.Controls.Dialogs;

/// <summary>
/// Small title-entry dialog for slides. Returns the entered string via
/// <see cref="SlideTitle"/> when the user clicks Apply (or presses
/// Enter); returns null on cancel. Caller awaits
/// <c>ShowDialog&lt;bool&gt;</c> and reads <see cref="SlideTitle"/>.
///
/// Localised: title, label,버튼 라벨 모두 DynamicResource로 받는다 —
/// 우클릭 메뉴의 "제목 변경" 항목과 일치하도록.
/// </summary>
public partial class SlideRenameDialog : Window
{
    /// <summary>
    /// Null until Apply succeeds; after a cancel or window close it stays null, so read it only
    /// when ShowDialog returned true.
    /// </summary>
    public string? SlideTitle { get; private set; }

    public SlideRenameDialog()
    {
        InitializeComponent();
        Opened += OnOpened;
    }

    public SlideRenameDialog(string currentTitle) : this()
    {
        TitleBox.Text = currentTitle ?? string.Empty;
    }

    private void OnOpened(object? sender, EventArgs eventArgs)
    {
        TitleBox.Focus();
        // Selecting the whole title lets the user overwrite it by typing straight away.
        TitleBox.SelectAll();
    }

    private void OnTitleBoxKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key != Key.Enter) return;
        ApplyAndClose();
        // Marked handled so the Enter press does not also reach the default Apply button and run a
        // second time.
        eventArgs.Handled = true;
    }

    private void OnApplyClick(object? sender, RoutedEventArgs eventArgs) => ApplyAndClose();

    private void OnCancelClick(object? sender, RoutedEventArgs eventArgs) => Close(false);

    /// <summary>
    /// Shared by the Enter key and the Apply button, so both paths apply the same trimming and
    /// blank check.
    /// </summary>
    private void ApplyAndClose()
    {
        var trimmed = TitleBox.Text?.Trim() ?? string.Empty;
        // Reject blank titles silently — slide title is required; the
        // dialog just stays open.
        if (trimmed.Length == 0) return;
        SlideTitle = trimmed;
        Close(true);
    }
}
