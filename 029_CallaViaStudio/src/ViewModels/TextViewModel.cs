/*
 * Holds the editable state of a text element for data binding: content, font settings, color,
 * wrapping and list style, each raising change notifications through SetProperty. Changes to Text
 * or ListType also notify FormattedText, which rebuilds the display string on every read. Changes
 * to Color also notify Foreground. The class also exposes option lists for pickers, including
 * installed font names read once per instance. Support is reported by the compatibility service's
 * check for the Text tool.
 */
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Services;
using Avalonia.Media;

namespace CallaVia.Studio.ViewModels;

public class TextViewModel : ElementViewModelBase
{
    private string _text = "双击编辑文本";
    private double _fontSize = 48;
    private FontFamily _fontFamily = new FontFamily("Inter");
    private FontWeight _fontWeight = FontWeight.Normal;
    private FontStyle _fontStyle = FontStyle.Normal;
    private TextDecorationCollection? _textDecorations;
    private Color _color = Colors.White;
    private TextWrapping _textWrapping = TextWrapping.NoWrap;
    private bool _acceptsReturn;
    private ListType _listType = ListType.None;

    public string Text
    {
        get => _text;
        set
        {
            if (SetProperty(ref _text, value)) OnPropertyChanged(nameof(FormattedText));
        }
    }

    public double FontSize
    {
        get => _fontSize;
        set => SetProperty(ref _fontSize, value);
    }

    public FontFamily FontFamily
    {
        get => _fontFamily;
        set => SetProperty(ref _fontFamily, value);
    }

    public FontWeight FontWeight
    {
        get => _fontWeight;
        set => SetProperty(ref _fontWeight, value);
    }

    public FontStyle FontStyle
    {
        get => _fontStyle;
        set => SetProperty(ref _fontStyle, value);
    }

    public TextDecorationCollection? TextDecorations // 允许 null
    {
        get => _textDecorations;
        set => SetProperty(ref _textDecorations, value);
    }

    /// <summary>
    /// Any non-null decoration collection reads as underlined, even one holding other decorations.
    /// Setting false clears all decorations, not only the underline.
    /// </summary>
    public bool IsUnderlined
    {
        get => _textDecorations != null;
        set
        {
            if (value)
                TextDecorations = Avalonia.Media.TextDecorations.Underline;
            else
                TextDecorations = null;
        }
    }

    public Color Color
    {
        get => _color;
        set
        {
            if (SetProperty(ref _color, value))
            {
                OnPropertyChanged(nameof(Foreground)); // 通知UI更新Foreground
            }
        }
    }

    /// <summary>
    /// A new fully opaque brush is built on each read. Bindings see the new brush only because the
    /// Color setter raises the Foreground notification.
    /// </summary>
    public IBrush Foreground => new SolidColorBrush(_color, 1.0);

    public TextWrapping TextWrapping
    {
        get => _textWrapping;
        set => SetProperty(ref _textWrapping, value);
    }

    public bool AcceptsReturn
    {
        get => _acceptsReturn;
        set => SetProperty(ref _acceptsReturn, value);
    }

    public ListType ListType
    {
        get => _listType;
        set
        {
            if (SetProperty(ref _listType, value)) OnPropertyChanged(nameof(FormattedText));
        }
    }

    // 用于显示的格式化文本
    public string FormattedText
    {
        get
        {
            if (_listType == ListType.None)
                return _text;

            // For example, "a\n\nb" with Numbered gives "1. a\n\n2. b", because blank lines keep
            // their place but take no number. Splitting is on '\n' only, so a '\r' from CRLF text
            // stays at the end of its line.
            var lines = _text.Split('\n');
            var result = new System.Text.StringBuilder();
            var number = 1;

            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (i > 0)
                    result.Append('\n');

                if (string.IsNullOrWhiteSpace(line))
                {
                    result.Append(line);
                    continue;
                }

                var prefix = _listType switch
                {
                    ListType.Bulleted => "• ",
                    ListType.Numbered => $"{number++}. ",
                    _ => ""
                };

                result.Append(prefix + line);
            }

            return result.ToString();
        }
    }

    /// <summary>
    /// Names come from the platform font manager and are sorted. Any exception during the lookup
    /// returns a fixed list of common font names instead.
    /// </summary>
    public IReadOnlyList<string> FontFamilies { get; } = GetSystemFontFamilies();
    private static IReadOnlyList<string> GetSystemFontFamilies()
    {
        try
        {
            var fontManager = FontManager.Current;

            var list = new List<string>();
            foreach (var font in fontManager!.SystemFonts)
            {
                list.Add(font.Name);
            }

            list.Sort();
            return list;
        }
        catch
        {
            return new List<string>
            {
                "Arial",
                "Times New Roman",
                "Calibri",
                "Segoe UI",
                "Helvetica"
            };
        }
    }

    /// <summary>
    /// A fixed four-item subset, whereas FontWeights returns every FontWeight enum value, including
    /// duplicate-valued names.
    /// </summary>
    public IReadOnlyList<FontWeight> SimpleFontWeights { get; } =
   [
       FontWeight.Normal, FontWeight.Thin,
       FontWeight.ExtraLight, FontWeight.Bold,
   ];

    public Array FontWeights => Enum.GetValues(typeof(FontWeight));
    public Array TextWrappingOptions => Enum.GetValues(typeof(TextWrapping));
    public Array ListTypes => Enum.GetValues(typeof(ListType));

    /// <summary>
    /// With no compatibility service the element counts as supported.
    /// </summary>
    public override bool IsSupported => this.CompatibilityService?.IsInkToolSupported(InkTool.Text) ?? true;
}

public enum ListType
{
    None,
    Bulleted,
    Numbered
}
