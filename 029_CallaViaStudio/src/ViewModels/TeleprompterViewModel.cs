using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

public class TeleprompterViewModel : ElementViewModelBase
{
    private string _text;
    private double _fontSize;
    private bool _autoScaleFont;
    private FontFamily _fontFamily;
    private FontWeight _fontWeight;
    private FontStyle _fontStyle;
    private TextDecorationCollection? _textDecorations;
    private Color _color;
    private Color _backgroundColor;
    private double _scrollSpeed;
    private double _scrollPosition;
    private bool _isPlaying;
    private bool _isMirrored;
    private DispatcherTimer? _scrollTimer;
    private double _opacity;
    private TextAlignment _textAlignment;
    private double _lineHeight;

    public TeleprompterViewModel(IPlatformCompatibilityService? compatibilityService = null) : base(compatibilityService)
    {
        _text = string.Empty;
        _fontSize = 48;
        _fontFamily = new FontFamily("Arial");
        _fontWeight = FontWeight.Normal;
        _fontStyle = FontStyle.Normal;
        _color = Colors.White;
        _backgroundColor = Colors.Black;
        _scrollSpeed = 1.0;
        _opacity = 1.0;
        _textAlignment = TextAlignment.Center;
        _lineHeight = 1.5;
        FontFamilies = GetSystemFontFamilies();
        SimpleFontWeights = [FontWeight.Light, FontWeight.Normal, FontWeight.SemiBold, FontWeight.Bold];
        InitializeTimer();
    }

    /// <summary>
    /// Текст для телесуфлёра
    /// </summary>
    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value);
    }

    /// <summary>
    /// Размер шрифта
    /// </summary>
    public double FontSize
    {
        get => _fontSize;
        // Font size is kept between 10 and 400, so IncreaseFontSize and DecreaseFontSize stop at
        // those limits.
        set => SetProperty(ref _fontSize, Math.Max(10, Math.Min(400, value)));
    }

    /// <summary>
    /// Семейство шрифтов
    /// </summary>
    public FontFamily FontFamily
    {
        get => _fontFamily;
        set => SetProperty(ref _fontFamily, value);
    }

    /// <summary>
    /// Жирность шрифта
    /// </summary>
    public FontWeight FontWeight
    {
        get => _fontWeight;
        set => SetProperty(ref _fontWeight, value);
    }

    /// <summary>
    /// Стиль шрифта (курсив)
    /// </summary>
    public FontStyle FontStyle
    {
        get => _fontStyle;
        set => SetProperty(ref _fontStyle, value);
    }

    /// <summary>
    /// Декорации текста (подчеркивание)
    /// </summary>
    public TextDecorationCollection? TextDecorations
    {
        get => _textDecorations;
        set => SetProperty(ref _textDecorations, value);
    }

    /// <summary>
    /// Подчеркивание
    /// </summary>
    public bool IsUnderlined
    {
        // Any non-null decoration collection counts as underlined.
        get => _textDecorations != null;
        set
        {
            if (value)
                TextDecorations = Avalonia.Media.TextDecorations.Underline;
            else
                TextDecorations = null;
        }
    }

    /// <summary>
    /// Цвет текста
    /// </summary>
    public Color Color
    {
        get => _color;
        set
        {
            if (SetProperty(ref _color, value))
                OnPropertyChanged(nameof(Foreground));
        }
    }

    /// <summary>
    /// Цвет фона
    /// </summary>
    public Color BackgroundColor
    {
        get => _backgroundColor;
        set
        {
            if (SetProperty(ref _backgroundColor, value))
                OnPropertyChanged(nameof(Background));
        }
    }

    /// <summary>
    /// Цвет текста как IBrush для отображения
    /// </summary>
    public IBrush Foreground => new SolidColorBrush(_color, 1.0);

    /// <summary>
    /// Цвет фона как IBrush для отображения
    /// </summary>
    public IBrush Background => new SolidColorBrush(_backgroundColor, 1.0);

    /// <summary>
    /// Скорость прокрутки (делений в секунду)
    /// </summary>
    public double ScrollSpeed
    {
        get => _scrollSpeed;
        // Speed is kept in 0.1..5.0 units per tick step factor, so the timer always moves the text
        // forward.
        set => SetProperty(ref _scrollSpeed, Math.Max(0.1, Math.Min(5.0, value)));
    }

    /// <summary>
    /// Текущее смещение прокрутки
    /// </summary>
    public double ScrollPosition
    {
        get => _scrollPosition;
        set => SetProperty(ref _scrollPosition, value);
    }

    /// <summary>
    /// Состояние воспроизведения (играет/паузе)
    /// </summary>
    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            // Only a real change starts or stops the timer, so setting the same value twice does
            // not restart it.
            if (SetProperty(ref _isPlaying, value))
            {
                if (value)
                    StartScrolling();
                else
                    StopScrolling();
            }
        }
    }

    /// <summary>
    /// Зеркальное отображение (для использования за стеклом)
    /// </summary>
    public bool IsMirrored
    {
        get => _isMirrored;
        set => SetProperty(ref _isMirrored, value);
    }

    /// <summary>
    /// Прозрачность фона (0.0-1.0)
    /// </summary>
    public double Opacity
    {
        get => _opacity;
        // Opacity never drops below 0.1, so the background cannot become fully invisible.
        set => SetProperty(ref _opacity, Math.Max(0.1, Math.Min(1.0, value)));
    }

    /// <summary>
    /// Выравнивание текста
    /// </summary>
    public TextAlignment TextAlignment
    {
        get => _textAlignment;
        set => SetProperty(ref _textAlignment, value);
    }

    /// <summary>
    /// Межстрочный интервал
    /// </summary>
    public double LineHeight
    {
        get => _lineHeight;
        // Line height is a multiplier kept between 1.0 and 3.0.
        set => SetProperty(ref _lineHeight, Math.Max(1.0, Math.Min(3.0, value)));
    }

    /// <summary>
    /// Автомасштабирование шрифта
    /// </summary>
    public bool AutoScaleFont
    {
        get => _autoScaleFont;
        set => SetProperty(ref _autoScaleFont, value);
    }

    public override bool IsSupported =>
        CompatibilityService?.IsInkToolSupported(InkTool.Teleprompter) ?? true;

    private void InitializeTimer()
    {
        _scrollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50) // Обновление каждые ~20 FPS для плавности
        };
        _scrollTimer.Tick += OnScrollTimerTick;
    }

    private void OnScrollTimerTick(object? sender, EventArgs e)
    {
        // At the 50 ms interval this moves 20 ticks x speed x 2 per second: speed 1.0 scrolls 40
        // units per second.
        ScrollPosition += ScrollSpeed * 2; // Увеличиваем шаг для плавности
    }

    private void StartScrolling()
    {
        // The timer is created only by InitializeTimer; until then starting and stopping do
        // nothing.
        _scrollTimer?.Start();
    }

    private void StopScrolling()
    {
        _scrollTimer?.Stop();
    }

    /// <summary>
    /// Сброс прокрутки на начальную позицию
    /// </summary>
    public void ResetScroll()
    {
        ScrollPosition = 0;
    }

    /// <summary>
    /// Переключение состояния воспроизведения
    /// </summary>
    public void TogglePlay()
    {
        IsPlaying = !IsPlaying;
    }

    /// <summary>
    /// Переключение зеркального отображения
    /// </summary>
    public void ToggleMirror()
    {
        IsMirrored = !IsMirrored;
    }

    /// <summary>
    /// Увеличение размера шрифта
    /// </summary>
    public void IncreaseFontSize()
    {
        FontSize += 4;
    }

    /// <summary>
    /// Уменьшение размера шрифта
    /// </summary>
    public void DecreaseFontSize()
    {
        FontSize -= 4;
    }

    /// <summary>
    /// Увеличение скорости прокрутки
    /// </summary>
    public void IncreaseSpeed()
    {
        // The setter clamps as well; the extra bound keeps the step at most 0.2 past the limit.
        ScrollSpeed = Math.Min(5.0, ScrollSpeed + 0.2);
    }

    /// <summary>
    /// Уменьшение скорости прокрутки
    /// </summary>
    public void DecreaseSpeed()
    {
        ScrollSpeed = Math.Max(0.1, ScrollSpeed - 0.2);
    }

    /// <summary>
    /// Доступные семейства шрифтов
    /// </summary>
    public IReadOnlyList<string> FontFamilies { get; }

    private static IReadOnlyList<string> GetSystemFontFamilies()
    {
        try
        {
            var fontManager = FontManager.Current;
            var fontNames = new List<string>();
            
            // Получаем доступные семейства шрифтов
            foreach (var fontFamily in fontManager.SystemFonts)
            {
                fontNames.Add(fontFamily.Name);
            }
            
            // Сортируем шрифты по алфавиту
            fontNames.Sort();
            return fontNames;
        }
        catch
        {
            // В случае ошибки возвращаем минимальный набор
            return new[] { "Arial", "Times New Roman", "Calibri", "Segoe UI", "Helvetica" };
        }
    }

    /// <summary>
    /// Доступные веса шрифта
    /// </summary>
    public IReadOnlyList<FontWeight> SimpleFontWeights { get; }
}
