/*
 * Edits the text properties of the selected canvas elements. Values are not stored here. Each
 * getter reads the one TextViewModel assigned through SetText, and each setter writes to every
 * TextViewModel behind the current selection. SetText swaps the source view model and raises
 * notifications for the properties that read from it. The toggle and list-type commands go through
 * the same setters, so they act on the whole selection.
 */
using System;
using System.Windows.Input;
using Avalonia.Media;
using CallaVia.Studio.Commands;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public class TextPropertiesViewModel : CommonElementPropertiesViewModel
{
    private TextViewModel? _textViewModel;

    /// <summary>
    /// Supplies the displayed values. SetProperty announces only this property, which is why
    /// SetText raises the dependent ones itself.
    /// </summary>
    public TextViewModel? TextViewModel
    {
        get => _textViewModel;
        set => SetProperty(ref _textViewModel, value);
    }

    public string Text
    {
        get => TextViewModel?.Text ?? string.Empty;
        set
        {
            // Unlike an equality-checked setter, this writes and notifies even when the value is
            // unchanged. It reaches every selected text element, whichever one TextViewModel
            // points at.
            foreach (var vm in GetSelectedTextViewModels())
            {
                vm.Text = value;
            }

            OnPropertyChanged();
        }
    }

    public double FontSize
    {
        // With no TextViewModel assigned, the panel shows 48.
        get => TextViewModel?.FontSize ?? 48;
        set
        {
            foreach (var vm in GetSelectedTextViewModels())
            {
                vm.FontSize = value;
            }

            OnPropertyChanged();
        }
    }

    public FontFamily FontFamily
    {
        get => TextViewModel?.FontFamily ?? FontFamily.Default;
        set
        {
            foreach (var vm in GetSelectedTextViewModels())
            {
                vm.FontFamily = value;
            }

            OnPropertyChanged();
        }
    }

    public FontWeight FontWeight
    {
        get => TextViewModel?.FontWeight ?? FontWeight.Normal;
        set
        {
            foreach (var vm in GetSelectedTextViewModels())
            {
                vm.FontWeight = value;
            }

            OnPropertyChanged();
        }
    }

    public FontStyle FontStyle
    {
        get => TextViewModel?.FontStyle ?? FontStyle.Normal;
        set
        {
            foreach (var vm in GetSelectedTextViewModels())
            {
                vm.FontStyle = value;
            }

            OnPropertyChanged();
        }
    }

    public bool IsUnderlined
    {
        get => TextViewModel?.IsUnderlined ?? false;
        set
        {
            foreach (var vm in GetSelectedTextViewModels())
            {
                vm.IsUnderlined = value;
            }

            OnPropertyChanged();
        }
    }

    public Color Color
    {
        get => TextViewModel?.Color ?? Colors.White;
        set
        {
            foreach (var vm in GetSelectedTextViewModels())
            {
                vm.Color = value;
            }

            OnPropertyChanged();
        }
    }

    public ListType ListType
    {
        get => TextViewModel?.ListType ?? ListType.None;
        set
        {
            foreach (var vm in GetSelectedTextViewModels())
            {
                vm.ListType = value;
            }

            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Reports false when no TextViewModel is assigned.
    /// </summary>
    public bool IsSupported => TextViewModel?.IsSupported ?? false;
    public IReadOnlyList<string> FontFamilies => TextViewModel?.FontFamilies ?? new[] { "Arial" };
    public IReadOnlyList<FontWeight> SimpleFontWeights => TextViewModel?.SimpleFontWeights ?? new[] { FontWeight.Normal };
    /// <summary>
    /// Without a TextViewModel, the list falls back to every value of the FontWeight enum.
    /// </summary>
    public Array FontWeights => TextViewModel?.FontWeights ?? Enum.GetValues(typeof(FontWeight));
    public Array ListTypes => TextViewModel?.ListTypes ?? Enum.GetValues(typeof(ListType));

    /// <summary>
    /// Call this whenever the source view model changes, so bindings re-read each property from the
    /// new one.
    /// </summary>
    public void SetText(TextViewModel textViewModel)
    {
        TextViewModel = textViewModel;

        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(FontSize));
        OnPropertyChanged(nameof(FontFamilies));
        OnPropertyChanged(nameof(FontFamily));
        OnPropertyChanged(nameof(FontWeight));
        OnPropertyChanged(nameof(FontStyle));
        OnPropertyChanged(nameof(IsUnderlined));
        OnPropertyChanged(nameof(Color));
        OnPropertyChanged(nameof(ListType));
        OnPropertyChanged(nameof(IsSupported));
    }

    private IEnumerable<TextViewModel> GetSelectedTextViewModels()
    {
        // Only elements whose control is a TextView with a TextViewModel as its DataContext are
        // returned. Anything else in the selection is ignored.
        return SelectedElements
            .OfType<ControlElement>()
            .Select(ce => ce.GetControl())
            .OfType<TextView>()
            .Select(tv => tv.DataContext)
            .OfType<TextViewModel>();
    }

    private ICommand? _toggleBoldCommand;
    public ICommand ToggleBoldCommand => _toggleBoldCommand ??= new Command(() =>
    {
        // The current weight is read from TextViewModel. With none assigned it reads as Normal, so
        // the toggle sets Bold on every selected element.
        FontWeight = FontWeight == FontWeight.Bold ? FontWeight.Normal : FontWeight.Bold;
    });

    private ICommand? _toggleItalicCommand;
    public ICommand ToggleItalicCommand => _toggleItalicCommand ??= new Command(() =>
    {
        // Oblique or Normal becomes Italic; Italic becomes Normal.
        FontStyle = FontStyle == FontStyle.Italic ? FontStyle.Normal : FontStyle.Italic;
    });

    private ICommand? _toggleUnderlineCommand;
    public ICommand ToggleUnderlineCommand => _toggleUnderlineCommand ??= new Command(() =>
    {
        IsUnderlined = !IsUnderlined;
    });

    private ICommand? _setListTypeCommand;
    /// <summary>
    /// Takes the list type as the command parameter and applies it to the selection through the
    /// ListType setter.
    /// </summary>
    public ICommand SetListTypeCommand => _setListTypeCommand ??= new Command<ListType>(listType =>
    {
        ListType = listType;
    });
}
