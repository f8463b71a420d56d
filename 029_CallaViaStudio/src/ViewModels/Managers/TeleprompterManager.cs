/*
 * Reports whether the teleprompter can be played, meaning a viewer is attached and a script has
 * text, and forwards play toggles to the global teleprompter view model. The playback controller's
 * viewer event and the view model's Text changes become property notifications here.
 */
namespace CallaVia.Studio.ViewModels.Managers;

using CallaVia.Studio.Services;

public sealed class TeleprompterManager : BaseViewModel, IDisposable
{
   private readonly TeleprompterPlaybackController playback;
   private bool disposed;

   public TeleprompterManager(GlobalTeleprompterViewModel globalTeleprompter, TeleprompterPlaybackController playback)
   {
      GlobalTeleprompter = globalTeleprompter ?? throw new ArgumentNullException(nameof(globalTeleprompter));
      this.playback = playback ?? throw new ArgumentNullException(nameof(playback));
      this.playback.ViewerAvailabilityChanged += OnViewerAvailabilityChanged;
      GlobalTeleprompter.PropertyChanged += OnGlobalTeleprompterChanged;
   }

   public GlobalTeleprompterViewModel GlobalTeleprompter { get; }
   /// <summary>
   /// Both flags read false once disposed.
   /// </summary>
   public bool HasActiveViewer => !disposed && playback.HasViewers;

   /// <summary>True while the open presentation has teleprompter text to play or rewind.</summary>
   public bool HasScript => !disposed && GlobalTeleprompter.Text.Length > 0;

   public bool TogglePlayback()
   {
      // Returns false without toggling when no viewer is attached, so the caller can tell nothing
      // happened.
      if (!HasActiveViewer)
         return false;

      GlobalTeleprompter.TogglePlay();
      return true;
   }

   private void OnViewerAvailabilityChanged() => OnPropertyChanged(nameof(HasActiveViewer));

   private void OnGlobalTeleprompterChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
   {
      if (e.PropertyName == nameof(GlobalTeleprompterViewModel.Text))
         OnPropertyChanged(nameof(HasScript));
   }

   public void Dispose()
   {
      if (disposed)
         return;

      // Set before the notifications below so listeners read false from both flags.
      disposed = true;
      playback.ViewerAvailabilityChanged -= OnViewerAvailabilityChanged;
      GlobalTeleprompter.PropertyChanged -= OnGlobalTeleprompterChanged;
      OnPropertyChanged(nameof(HasActiveViewer));
      OnPropertyChanged(nameof(HasScript));
   }
}
