/*
 * View model for one overlay widget row, exposing its enabled flag, scale and opacity as
 * percentages, and reorder commands. It applies no change itself: enable changes and moves go out
 * through the two constructor callbacks, moves as a signed step of rows. Drag gestures add up
 * vertical distance between BeginDrag and EndDrag and turn each full row pitch into one move.
 * UpdateMoveState and RefreshName only raise notifications, so the owner supplies the move flags
 * and the name.
 */
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Projection;

namespace CallaVia.Studio.ViewModels.Managers;

public sealed class OverlayWidgetToggle : BaseViewModel
{
   /// <summary>
   /// Drag distance, in the units DragBy receives, that one single-row move needs.
   /// </summary>
   private const double RowPitch = 22;

   private readonly Action<OverlayWidgetKind, bool> _onChanged;
   private readonly Action<OverlayWidgetKind, int> _onMove;
   private bool _isEnabled;
   private double _dragOffset;
   private bool _canMoveUp;
   private bool _canMoveDown;

   public OverlayWidgetToggle(OverlayWidgetKind kind, string name, bool enabled,
      Action<OverlayWidgetKind, bool> onChanged, Action<OverlayWidgetKind, int> onMove,
      OverlayWidgetPresentation? presentation = null, TeleprompterOverlaySettings? teleprompter = null)
   {
      Kind = kind;
      _isEnabled = enabled;
      _onChanged = onChanged;
      _onMove = onMove;
      Presentation = presentation ?? new OverlayWidgetPresentation();
      Teleprompter = teleprompter ?? new TeleprompterOverlaySettings();
      // Any presentation change is raised as a change to both percentage properties, so they
      // refresh even when Scale or Opacity is set elsewhere.
      Presentation.PropertyChanged += OnPresentationChanged;

      // Up is sent as -1 and down as +1 to the same move callback that drags use.
      MoveUpCommand = new Command(() => _onMove(Kind, -1));
      MoveDownCommand = new Command(() => _onMove(Kind, 1));
   }

   public OverlayWidgetKind Kind { get; }
   public string Name => ProjectionManager.WidgetDisplayName(Kind);
   public bool IsTeleprompter => Kind == OverlayWidgetKind.Teleprompter;
   public OverlayWidgetPresentation Presentation { get; }

   public TeleprompterOverlaySettings Teleprompter { get; }

   public double WidgetScalePercent
   {
      // Scale 1.0 reads as 100; setting 150 stores a scale of 1.5.
      get => Presentation.Scale * 100;
      set
      {
         Presentation.SetSize();
         Presentation.Scale = value / 100;
      }
   }

   public double WidgetOpacityPercent
   {
      get => Presentation.Opacity * 100;
      set => Presentation.Opacity = value / 100;
   }

   private void OnPresentationChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
   {
      OnPropertyChanged(nameof(WidgetScalePercent));
      OnPropertyChanged(nameof(WidgetOpacityPercent));
   }

   public System.Windows.Input.ICommand MoveUpCommand { get; }
   public System.Windows.Input.ICommand MoveDownCommand { get; }
   public bool CanMoveUp { get => _canMoveUp; private set => SetProperty(ref _canMoveUp, value); }
   public bool CanMoveDown { get => _canMoveDown; private set => SetProperty(ref _canMoveDown, value); }

   public void UpdateMoveState(bool canMoveUp, bool canMoveDown)
   {
      CanMoveUp = canMoveUp;
      CanMoveDown = canMoveDown;
   }

   public void BeginDrag()
   {
      // Clears leftover distance from an earlier drag so it cannot add to this one.
      _dragOffset = 0;
   }

   public void DragBy(double deltaY)
   {
      // Example with deltas of 15 then 15: the offset reaches 30, one +1 move fires and 8 carries
      // over; a single delta of -50 fires two -1 moves and leaves -6. The remainder carries into
      // later calls, so small deltas still add up.
      _dragOffset += deltaY;
      while (_dragOffset >= RowPitch)
      {
         _onMove(Kind, 1);
         _dragOffset -= RowPitch;
      }

      while (_dragOffset <= -RowPitch)
      {
         _onMove(Kind, -1);
         _dragOffset += RowPitch;
      }
   }

   public void EndDrag()
   {
      _dragOffset = 0;
   }

   public void RefreshName()
   {
      OnPropertyChanged(nameof(Name));
   }

   public bool IsEnabled
   {
      get => _isEnabled;
      set
      {
         // The callback fires only when the value actually changes, so setting the same value
         // twice reports once.
         if (SetProperty(ref _isEnabled, value))
            _onChanged(Kind, value);
      }
   }
}
