/*
 * Edits the binding of one key out of fifteen in a grid. Each setter writes straight into the
 * shared binding object, raises change notifications and then calls the supplied callback, so the
 * owner learns of every real edit. Writes are silently ignored for non-editable keys, for
 * unchanged values and for fields the selected action does not use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Services.StreamDeck;

namespace CallaVia.Studio.ViewModels;

public sealed class StreamDeckKeyEditorViewModel : BaseViewModel
{
    private readonly StreamDeckKeyBinding _binding;
    private readonly Action _changed;
    private StreamDeckActionOption _selectedAction;

    public StreamDeckKeyEditorViewModel(int keyIndex,
                                        StreamDeckKeyBinding binding,
                                        IReadOnlyList<string> pageIds,
                                        IReadOnlyList<StreamDeckActionOption> actionOptions,
                                        Action changed)
    {
        // Indexes 0 to 14 are accepted, but only 0 to 9 pass IsEditable, so keys 10 to 14 are
        // shown read-only.
        if (keyIndex is < 0 or >= 15)
            throw new ArgumentOutOfRangeException(nameof(keyIndex));

        _binding = binding ?? throw new ArgumentNullException(nameof(binding));
        _changed = changed ?? throw new ArgumentNullException(nameof(changed));
        PageIds = pageIds ?? throw new ArgumentNullException(nameof(pageIds));
        ActionOptions = actionOptions ?? throw new ArgumentNullException(nameof(actionOptions));
        // Matches the stored action id ordinally and falls back to the first option, so
        // actionOptions must not be empty.
        _selectedAction = ActionOptions.FirstOrDefault(option =>
            string.Equals(option.ActionId, binding.ActionId, StringComparison.Ordinal))
            ?? ActionOptions[0];

        KeyIndex = keyIndex;
    }

    public int KeyIndex { get; }

    public int KeyNumber => KeyIndex + 1;

    /// <summary>
    /// Shows the one-based number, so index 0 appears as "№ 1".
    /// </summary>
    public string KeyCaption => $"№ {KeyNumber}";

    public bool IsEditable => KeyIndex < 10;

    public IReadOnlyList<string> PageIds { get; }

    public IReadOnlyList<StreamDeckActionOption> ActionOptions { get; }

    public string Label
    {
        get => _binding.Label;
        set
        {
            if (!IsEditable)
                return;

            // Null becomes empty and padding is dropped, so "  Mute " is stored as "Mute" and an
            // equal result raises nothing.
            var label = (value ?? string.Empty).Trim();
            if (string.Equals(_binding.Label, label, StringComparison.Ordinal))
                return;

            _binding.Label = label;
            OnPropertyChanged(nameof(Label));
            _changed();
        }
    }

    public StreamDeckActionOption SelectedAction
    {
        get => _selectedAction;
        set
        {
            // Compares by reference, so only a different option instance counts as a change.
            if (!IsEditable || value is null || ReferenceEquals(_selectedAction, value))
                return;

            _selectedAction = value;
            _binding.ActionId = value.ActionId;
            // Switching action discards the old argument and page target rather than carrying them
            // over.
            _binding.Argument = value.UsesArgument ? value.DefaultArgument : null;
            // Uses the first known page, or "home" when there are no pages.
            _binding.TargetPageId = value.UsesPageTarget ? PageIds.FirstOrDefault() ?? "home" : null;
            OnPropertyChanged(nameof(SelectedAction));
            // The dependent properties read the binding or the selected action, so they are
            // announced as well.
            OnPropertyChanged(nameof(Argument));
            OnPropertyChanged(nameof(TargetPageId));
            OnPropertyChanged(nameof(UsesArgument));
            OnPropertyChanged(nameof(UsesPageTarget));
            _changed();
        }
    }

    public bool UsesArgument => SelectedAction.UsesArgument;

    public bool UsesPageTarget => SelectedAction.UsesPageTarget;

    public string? Argument
    {
        get => _binding.Argument;
        set
        {
            if (!IsEditable || !UsesArgument)
                return;

            // Blank or whitespace-only input clears the argument to null.
            var argument = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (string.Equals(_binding.Argument, argument, StringComparison.Ordinal))
                return;

            _binding.Argument = argument;
            OnPropertyChanged(nameof(Argument));
            _changed();
        }
    }

    public string? TargetPageId
    {
        get => _binding.TargetPageId;
        set
        {
            // Only page ids in PageIds, compared ordinally, are accepted.
            if (!IsEditable || !UsesPageTarget || value is null || !PageIds.Contains(value, StringComparer.Ordinal)
                || string.Equals(_binding.TargetPageId, value, StringComparison.Ordinal))
                return;

            _binding.TargetPageId = value;
            OnPropertyChanged(nameof(TargetPageId));
            _changed();
        }
    }
}
