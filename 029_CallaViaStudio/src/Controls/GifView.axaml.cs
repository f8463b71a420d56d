/*
 * Wraps an animated GIF control found by the name "GifImage" and forwards play, pause, stop and
 * playing-state queries to it; if that lookup finds nothing, the commands do nothing and IsPlaying
 * reports false.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CallaVia.Studio.Interfaces;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls;

public partial class GifView : UserControl, IMediaControllable
{
    // Ссылка на контрол GIF
    private AnimatedGifImage? _gifImage;
        
    public GifView()
    {
        InitializeComponent();

        // Устанавливаем ссылку на контрол
        _gifImage = this.FindControl<AnimatedGifImage>("GifImage");
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the markup is loaded and the GIF control looked
    /// up before the view model is assigned.
    /// </summary>
    public GifView(GifViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    // Методы управления воспроизведением
    public void Play()
    {
        _gifImage?.Play();
    }

    public void Pause()
    {
        _gifImage?.Pause();
    }

    public void Stop()
    {
        _gifImage?.Stop();
    }

    public bool IsPlaying 
    { 
        get 
        {
            return _gifImage?.IsPlaying ?? false;
        }
    }
}
