using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CallaVia.Studio.Interfaces;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls;

/// <summary>
/// 支持 GIF 动画播放的图片控件。
/// 使用 GifDecoder 解码 GIF 帧，通过 DispatcherTimer 实现逐帧动画。
/// </summary>
public class AnimatedGifImage : Image, IMediaControllable
{
    private GifDecoder _decoder;
    private DispatcherTimer _timer;
    private int _currentFrame;
    private CancellationTokenSource _cancellationTokenSource;
    
    /// <summary>
    /// GIF 文件路径
    /// </summary>
    public static readonly StyledProperty<string> SourcePathProperty =
        AvaloniaProperty.Register<AnimatedGifImage, string>(nameof(SourcePath));
    
    /// <summary>
    /// 是否自动播放动画
    /// </summary>
    public static readonly StyledProperty<bool> IsAnimatingProperty =
        AvaloniaProperty.Register<AnimatedGifImage, bool>(nameof(IsAnimating), defaultValue: true);
    
    public string SourcePath
    {
        get => GetValue(SourcePathProperty);
        set => SetValue(SourcePathProperty, value);
    }
    
    public bool IsAnimating
    {
        get => GetValue(IsAnimatingProperty);
        set => SetValue(IsAnimatingProperty, value);
    }

    static AnimatedGifImage()
    {
        // Class handlers run for every instance, so each control reacts to its own property
        // changes without subscribing per instance.
        SourcePathProperty.Changed.AddClassHandler<AnimatedGifImage>((x, e) => x.OnSourcePathChanged(e));
        IsAnimatingProperty.Changed.AddClassHandler<AnimatedGifImage>((x, e) => x.OnIsAnimatingChanged(e));
    }

    /// <summary>
    /// async void is needed for an event-style handler; LoadGifAsync catches every exception so
    /// none escapes here.
    /// </summary>
    private async void OnSourcePathChanged(AvaloniaPropertyChangedEventArgs e)
    {
        await LoadGifAsync(e.NewValue as string);
    }

    private void OnIsAnimatingChanged(AvaloniaPropertyChangedEventArgs e)
    {
        if ((bool)(e.NewValue ?? false))
        {
            StartAnimation();
        }
        else
        {
            StopAnimation();
        }
    }

    /// <summary>
    /// Load GIF from file path
    /// </summary>
    private async Task LoadGifAsync(string path)
    {
        try
        {
            // The old timer and decoder are cleared before any early return, so an empty or
            // missing path leaves a blank image rather than the previous GIF.
            StopAnimation();
            
            // Dispose previous decoder
            _decoder?.Dispose();
            _decoder = null;
            
            // Clear current frame
            Source = null;
            
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            
            // Handle avares:// URIs - these should use regular Image, not AnimatedGifImage
            // If we get here with an avares path, we can't load it as a file
            if (path.StartsWith("avares://"))
            {
                return;
            }
            
            // Check file exists
            if (!File.Exists(path))
            {
                return;
            }
            
            // Create decoder and load
            _decoder = new GifDecoder();
            // The stream is disposed when the method returns, so the decoder must have read all
            // frames during LoadAsync.
            using var stream = File.OpenRead(path);
            var success = await _decoder.LoadAsync(stream);
            
            if (success && _decoder.FrameCount > 0)
            {
                // Display first frame
                _currentFrame = 0;
                // A single-frame GIF is shown as a still image; the timer only starts for two or
                // more frames.
                Source = _decoder.Frames[0].Bitmap;
                
                // Start animation if GIF has multiple frames
                if (_decoder.FrameCount > 1 && IsAnimating)
                {
                    StartAnimation();
                }
            }
        }
        catch (Exception)
        {
            // Failed to load GIF, silently continue with empty image
        }
    }
    
    private void StartAnimation()
    {
        // Called from property changes that may come before loading finishes; once the GIF loads,
        // LoadGifAsync starts playback itself if IsAnimating is still true.
        if (_decoder == null || _decoder.FrameCount <= 1)
            return;
        
        // Stopping first keeps only one timer attached, so repeated starts never speed up
        // playback.
        StopAnimation();
        
        _timer = new DispatcherTimer(DispatcherPriority.Render);
        _timer.Tick += OnTimerTick;
        
        // Start with first frame delay
        var firstFrame = _decoder.Frames[_currentFrame];
        // Frame durations are clamped to at least 20 ms, so a frame with 0 delay shows for 20 ms
        // instead of spinning the timer.
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(firstFrame.Duration, 20));
        _timer.Start();
    }
    
    private void StopAnimation()
    {
        if (_timer != null)
        {
            _timer.Stop();
            _timer.Tick -= OnTimerTick;
            _timer = null;
        }
        
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = null;
    }
    
    private void OnTimerTick(object sender, EventArgs e)
    {
        // A tick that was already queued after StopAnimation cleared the timer is ignored.
        if (_decoder == null || _timer == null)
            return;
        
        // Move to next frame
        _currentFrame = (_currentFrame + 1) % _decoder.FrameCount;
        var frame = _decoder.Frames[_currentFrame];
        Source = frame.Bitmap;
        
        // Update timer interval for next frame
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(frame.Duration, 20));
    }
    
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // The decoder is disposed on detach, so reattaching shows nothing until SourcePath changes
        // again.
        StopAnimation();
        _decoder?.Dispose();
        _decoder = null;
    }
    
    #region IMediaControllable Implementation
    
    /// <summary>
    /// Play the GIF animation
    /// </summary>
    public void Play()
    {
        // Posted to the UI thread because styled properties may only be set there; callers on any
        // thread can use these methods.
        Dispatcher.UIThread.Post(() => IsAnimating = true);
    }
    
    /// <summary>
    /// Pause the GIF animation
    /// </summary>
    public void Pause()
    {
        Dispatcher.UIThread.Post(() => IsAnimating = false);
    }
    
    /// <summary>
    /// Stop the GIF animation
    /// </summary>
    public void Stop()
    {
        Dispatcher.UIThread.Post(() => 
        {
            IsAnimating = false;
            StopAnimation();
        });
    }
    
    /// <summary>
    /// Check if animation is playing
    /// </summary>
    public bool IsPlaying => IsAnimating && _timer != null;
    
    #endregion
}
