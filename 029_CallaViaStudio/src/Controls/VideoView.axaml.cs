using Avalonia.Controls;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls;

/// <summary>
/// A UserControl that displays video content from an Internet source, or from a file with support for playback controls
/// </summary>
public partial class VideoView : UserControl
{
   private SDL2MediaPlayerControl? _videoPlayer;
   private VideoViewModel? _subscribedViewModel;

   /// <summary>
   /// Gets the View Model for this UserControl.
   /// </summary>
   public VideoViewModel? ViewModel => DataContext as VideoViewModel;

   /// <summary>
   /// Creates a new <see cref="VideoView"/> instance.
   /// </summary>
   /// <param name="viewModel">The ViewModel to use.</param>
   public VideoView(VideoViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        
        // Setup property change handlers
        SetupBindings();
    }

   /// <summary>
   /// Creates a new <see cref="VideoView"/> instance.
   /// </summary>
   public VideoView() : this(new VideoViewModel(Services.AppServices.CompatibilityService))
    {
    }
    
    /// <summary>
    /// Sets up property change subscriptions
    /// </summary>
    private void SetupBindings()
    {
        // Get reference to the player
        _videoPlayer = this.FindControl<SDL2MediaPlayerControl>("videoPlayer");
        
        // The handler is attached only when the view model is supported and the player exists at
        // setup, so a later change to IsSupported never wires up updates.
        if (ViewModel?.IsSupported == true && _videoPlayer != null)
        {
            // Unsubscribed only when DataContext changes, so the view model otherwise holds a reference to this
            // view for as long as it lives.
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            _subscribedViewModel = ViewModel;
            // Pushes the current values once, since PropertyChanged only reports later changes.
            UpdatePlayerProperties();
        }
    }

    /// <summary>
    /// Called when a property in the View Model changes, inherently linking the player to the View Model as well.
    /// </summary>
    /// <param name="sender">The View Model that raised the event.</param>
    /// <param name="e">The name of the changed property.</param>
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Both can become null after setup, for example if DataContext is replaced with something
        // that is not a VideoViewModel.
        if (_videoPlayer == null || ViewModel == null)
            return;
            
        // Only SourceUrl and Autoplay are mirrored; other property names are ignored.
        switch (e.PropertyName)
        {
            case nameof(ViewModel.SourceUrl):
                _videoPlayer.SourceUrl = ViewModel.SourceUrl;
                break;
            case nameof(ViewModel.Autoplay):
                _videoPlayer.Autoplay = ViewModel.Autoplay;
                break;
        }
    }
    
    /// <summary>
    /// Moves the property change subscription to the new View Model when DataContext changes.
    /// </summary>
    /// <param name="e">The event arguments.</param>
    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_subscribedViewModel != null)
        {
            _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _subscribedViewModel = null;
        }
        if (_videoPlayer != null)
            SetupBindings();
    }

    /// <summary>
    /// Does an immediate update of the player if possible
    /// </summary>
    private void UpdatePlayerProperties()
    {
        if (_videoPlayer == null || ViewModel == null)
            return;
            
        _videoPlayer.SourceUrl = ViewModel.SourceUrl;
        _videoPlayer.Autoplay = ViewModel.Autoplay;
    }
}
