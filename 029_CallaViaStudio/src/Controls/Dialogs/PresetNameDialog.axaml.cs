/*
 * Collects a name for a user preset in a modal window and rejects blank names or names already
 * taken. Existing names are trimmed and kept case-insensitively. Each text change re-checks the
 * input, enabling OK or showing a localized message. OK checks again before closing with true, and
 * Cancel clears the name and closes with false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Linq;

namespace CallaVia.Studio.Controls.Dialogs;

/// <summary>
/// Диалог ввода названия пользовательского пресета.
/// </summary>
public partial class PresetNameDialog : Window
{
    /// <summary>
    /// Case-insensitive, so an existing "Bass" also blocks "bass".
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _existingNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Введённое название пресета. Null если диалог отменён.
    /// </summary>
    public string? PresetName { get; private set; }

    public PresetNameDialog()
    {
        InitializeComponent();
    }

    public PresetNameDialog(System.Collections.Generic.IEnumerable<string> existingNames) : this()
    {
        // Blank entries are skipped and repeated names collapse into one set entry.
        foreach (var name in existingNames.Where(name => !string.IsNullOrWhiteSpace(name)))
            _existingNames.Add(name.Trim());
    }

    private void OnPresetNameTextChanged(object? sender, TextChangedEventArgs e)
    {
        var name = PresetNameTextBox.Text?.Trim() ?? string.Empty;
        var isEmpty = name.Length == 0;
        var isDuplicate = !isEmpty && _existingNames.Contains(name);

        OkButton.IsEnabled = !isEmpty && !isDuplicate;
        ValidationText.IsVisible = isEmpty || isDuplicate;
        // The duplicate message is shown only for non-empty text, so empty input shows the
        // required-name message.
        ValidationText.Text = isDuplicate
            ? GetLocalizedString("PresetNameDuplicate", "Пресет с таким названием уже существует.")
            : GetLocalizedString("PresetNameRequired", "Введите название пресета.");
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        var textBox = this.FindControl<TextBox>("PresetNameTextBox");
        // The name is assigned before the check, so a rejected entry stays in PresetName while the
        // window remains open.
        PresetName = textBox?.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(PresetName) && !_existingNames.Contains(PresetName))
            Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        PresetName = null;
        Close(false);
    }

    private string GetLocalizedString(string key, string fallback)
    {
        // A missing key or a non-string resource falls back to the built-in Russian text.
        if (TryGetResource(key, null, out var resource) && resource is string value)
            return value;

        return fallback;
    }
}
