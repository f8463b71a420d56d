/*
 * Edits the teleprompter properties of the selected canvas elements from one panel. Each property
 * keeps its own backing value. A setter that changes the value copies it to every selected
 * teleprompter's view model. UpdateSelectedTeleprompterElements goes the other way: it loads the
 * backing values from the first selected teleprompter and announces them, without passing through
 * the setters. The bold, italic and underline commands go through the ordinary setters, so a
 * toggle reaches the whole selection.
 */
using System.Windows.Input;
using Avalonia.Media;
using CallaVia.Studio.Commands;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public class TeleprompterPropertiesViewModel : CommonElementPropertiesViewModel
{
    /// <summary>
    /// These defaults are what the panel shows until UpdateSelectedTeleprompterElements finds a
    /// teleprompter to load from. With an empty selection they also remain whatever was last
    /// loaded.
    /// </summary>
    private string _text = string.Empty;
    private double _fontSize = 32;
    private FontFamily _fontFamily = new FontFamily("Arial");
    private FontWeight _fontWeight = FontWeight.Normal;
    /// <summary>
    /// Left at the enum's default value rather than set explicitly.
    /// </summary>
    private FontStyle _fontStyle;
    private bool _isUnderlined;
    private Color _color = Colors.White;
    private Color _backgroundColor = Colors.Black;
    private double _scrollSpeed = 1.0;
    private bool _isMirrored;
    /// <summary>
    /// A fraction of full opacity. At 0.8 the teleprompter starts partly see-through.
    /// </summary>
    private double _opacity = 0.8;
    private TextAlignment _textAlignment = TextAlignment.Center;
    /// <summary>
    /// A multiplier rather than a pixel value. At 1.5 and the default font size of 32, a line would
    /// take about 48 units.
    /// </summary>
    private double _lineHeight = 1.5;

    public string Text
    {
        get => _text;
        set
        {
            // The value is pushed only when SetProperty reports a change. Setting Text to its
            // current value copies nothing to the selection.
            if (SetProperty(ref _text, value))
            {
                // The selection query is re-run on every change. An edit therefore reaches
                // whichever teleprompters are selected at that moment.
                foreach (var vm in GetSelectedTeleprompterViewModels())
                {
                    vm.Text = value;
                }
            }
        }
    }

    public double FontSize
    {
        get => _fontSize;
        set
        {
            if (SetProperty(ref _fontSize, value))
            {
                foreach (var vm in GetSelectedTeleprompterViewModels())
                {
                    vm.FontSize = value;
                }
            }
        }
    }

    public FontFamily FontFamily
    {
        get => _fontFamily;
        set
        {
            if (SetProperty(ref _fontFamily, value))
            {
                foreach (var vm in GetSelectedTeleprompterViewModels())
                {
                    vm.FontFamily = value;
                }
            }
        }
    }

    public FontWeight FontWeight
    {
        get => _fontWeight;
        set
        {
            if (SetProperty(ref _fontWeight, value))
            {
                foreach (var vm in GetSelectedTeleprompterViewModels())
                {
                    vm.FontWeight = value;
                }
            }
        }
    }

    public FontStyle FontStyle
    {
        get => _fontStyle;
        set
        {
            if (SetProperty(ref _fontStyle, value))
            {
                foreach (var vm in GetSelectedTeleprompterViewModels())
                {
                    vm.FontStyle = value;
                }
            }
        }
    }

    public bool IsUnderlined
    {
        get => _isUnderlined;
        set
        {
            if (SetProperty(ref _isUnderlined, value))
            {
                foreach (var vm in GetSelectedTeleprompterViewModels())
                {
                    vm.IsUnderlined = value;
                }
            }
        }
    }

    public Color Color
    {
        get => _color;
        set
        {
            if (SetProperty(ref _color, value))
            {
                foreach (var vm in GetSelectedTeleprompterViewModels())
                {
                    vm.Color = value;
                }
            }
        }
    }

    public Color BackgroundColor
    {
        get => _backgroundColor;
        set
        {
            if (SetProperty(ref _backgroundColor, value))
            {
                foreach (var vm in GetSelectedTeleprompterViewModels())
                {
                    vm.BackgroundColor = value;
                }
            }
        }
    }

    public double ScrollSpeed
    {
        get => _scrollSpeed;
        set
        {
            if (SetProperty(ref _scrollSpeed, value))
            {
                foreach (var vm in GetSelectedTeleprompterViewModels())
                {
                    vm.ScrollSpeed = value;
                }
            }
        }
    }

    public bool IsMirrored
    {
        get => _isMirrored;
        set
        {
            if (SetProperty(ref _isMirrored, value))
            {
                foreach (var vm in GetSelectedTeleprompterViewModels())
                {
                    vm.IsMirrored = value;
                }
            }
        }
    }

    public double Opacity
    {
        get => _opacity;
        set
        {
            if (SetProperty(ref _opacity, value))
            {
                foreach (var vm in GetSelectedTeleprompterViewModels())
                {
                    vm.Opacity = value;
                }
            }
        }
    }

    public TextAlignment TextAlignment
    {
        get => _textAlignment;
        set
        {
            if (SetProperty(ref _textAlignment, value))
            {
                foreach (var vm in GetSelectedTeleprompterViewModels())
                {
                    vm.TextAlignment = value;
                }
            }
        }
    }

    public double LineHeight
    {
        get => _lineHeight;
        set
        {
            if (SetProperty(ref _lineHeight, value))
            {
                foreach (var vm in GetSelectedTeleprompterViewModels())
                {
                    vm.LineHeight = value;
                }
            }
        }
    }

    /// <summary>
    /// Comes from the first selected teleprompter. When none is selected, the list falls back to
    /// just "Arial".
    /// </summary>
    public IReadOnlyList<string> FontFamilies => GetFirstTeleprompterViewModel()?.FontFamilies ?? new[] { "Arial" };
    public Array TextAlignments => Enum.GetValues(typeof(TextAlignment));

    private TeleprompterViewModel? GetFirstTeleprompterViewModel()
    {
        return GetSelectedTeleprompterViewModels().FirstOrDefault();
    }

    public void UpdateSelectedTeleprompterElements(IEnumerable<ControlElement> elements)
    {
        // The flag is cleared in the finally block, so it is reset even if loading the selection
        // throws.
        _suppressUpdates = true;
        try
        {
            UpdateSelectedElements(elements);

            // Update loaded values from first teleprompter element
            var firstVm = GetSelectedTeleprompterViewModels().FirstOrDefault();
            if (firstVm is not null)
            {
                // Writing the backing fields directly skips the setters. Going through the setters
                // would copy the first element's values onto every other selected teleprompter.
                // Null text and null font family fall back to an empty string and Arial.
                _text = firstVm.Text ?? string.Empty;
                _fontSize = firstVm.FontSize;
                _fontFamily = firstVm.FontFamily ?? new FontFamily("Arial");
                _fontWeight = firstVm.FontWeight;
                _fontStyle = firstVm.FontStyle;
                _isUnderlined = firstVm.IsUnderlined;
                _color = firstVm.Color;
                _backgroundColor = firstVm.BackgroundColor;
                _scrollSpeed = firstVm.ScrollSpeed;
                _isMirrored = firstVm.IsMirrored;
                _opacity = firstVm.Opacity;
                _textAlignment = firstVm.TextAlignment;
                _lineHeight = firstVm.LineHeight;

                // The backing fields were set without notification, so every bound property is
                // raised here by hand. FontFamilies is raised before FontFamily, which gives a
                // bound picker the list before the chosen value.
                OnPropertyChanged(nameof(Text));
                OnPropertyChanged(nameof(FontSize));
                OnPropertyChanged(nameof(FontFamilies));
                OnPropertyChanged(nameof(FontFamily));
                OnPropertyChanged(nameof(FontWeight));
                OnPropertyChanged(nameof(FontStyle));
                OnPropertyChanged(nameof(IsUnderlined));
                OnPropertyChanged(nameof(Color));
                OnPropertyChanged(nameof(BackgroundColor));
                OnPropertyChanged(nameof(ScrollSpeed));
                OnPropertyChanged(nameof(IsMirrored));
                OnPropertyChanged(nameof(Opacity));
                OnPropertyChanged(nameof(TextAlignment));
                OnPropertyChanged(nameof(LineHeight));
            }
        }
        finally
        {
            _suppressUpdates = false;
        }
    }

    private IEnumerable<TeleprompterViewModel> GetSelectedTeleprompterViewModels()
    {
        // Elements whose control is not a TeleprompterView are skipped silently, as are those
        // whose DataContext is not a TeleprompterViewModel. The result is a lazy query that is
        // evaluated again on each enumeration.
        return SelectedElements
            .OfType<ControlElement>()
            .Select(ce => ce.GetControl())
            .OfType<TeleprompterView>()
            .Select(v => v.DataContext)
            .OfType<TeleprompterViewModel>();
    }

    private ICommand? _toggleBoldCommand;
    /// <summary>
    /// The command is created on first access and then cached in the field.
    /// </summary>
    public ICommand ToggleBoldCommand => _toggleBoldCommand ??= new Command(() =>
    {
        // Only Bold toggles back to Normal. Any other weight, such as a semibold one, becomes
        // Bold.
        FontWeight = FontWeight == FontWeight.Bold ? FontWeight.Normal : FontWeight.Bold;
    });

    private ICommand? _toggleItalicCommand;
    public ICommand ToggleItalicCommand => _toggleItalicCommand ??= new Command(() =>
    {
        // Only Italic turns back to Normal. Every other style becomes Italic.
        FontStyle = FontStyle == FontStyle.Italic ? FontStyle.Normal : FontStyle.Italic;
    });

    private ICommand? _toggleUnderlineCommand;
    public ICommand ToggleUnderlineCommand => _toggleUnderlineCommand ??= new Command(() =>
    {
        IsUnderlined = !IsUnderlined;
    });
}
