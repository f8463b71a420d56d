/*
 * Keeps the editor's chosen scene transition type and duration and writes both to the current
 * project model on each setter call. The commands and named presets all go through the two
 * property setters, so every path clamps the duration and syncs the same way. The project stores
 * the type as an integer code mapped from the enum here.
 */
using CallaVia.Studio.Animations.SceneTransitions;
using CallaVia.Studio.Commands;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Windows.Input;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.ViewModels.Managers;

/// <summary>
/// Manages scene transition effects
/// </summary>
public sealed class TransitionManager : BaseViewModel
{
   private readonly ProjectViewModel _project;
   private SceneTransitionType _selectedTransitionType;
   /// <summary>
   /// Starts at 300 ms, inside the 100–2000 range the setter enforces.
   /// </summary>
   private int _selectedDuration = 300;
   private ICommand? _setTransitionTypeCommand;
   private ICommand? _setDurationCommand;

   public TransitionManager(ProjectViewModel project)
   {
      _project = project ?? throw new ArgumentNullException(nameof(project));
   }

   /// <summary>
   /// Gets or sets the selected scene transition type
   /// </summary>
   public SceneTransitionType SelectedTransitionType
   {
      get => _selectedTransitionType;
      set
      {
         // Sync runs even when the value is unchanged, so the project is rewritten on every set.
         SetProperty(ref _selectedTransitionType, value);
         SyncTransitionToProject();
      }
   }

   /// <summary>
   /// Gets or sets the transition duration in milliseconds
   /// </summary>
   public int SelectedDuration
   {
      get => _selectedDuration;
      set
      {
         // Clamped to 100–2000 ms: 50 stores 100, 2500 stores 2000, 700 stays 700. The clamped
         // value is what reaches the project.
         SetProperty(ref _selectedDuration, Math.Max(100, Math.Min(2000, value)));
         SyncTransitionToProject();
      }
   }

   /// <summary>
   /// Pushes the editor-selected transition settings to the project model.
   /// </summary>
   private void SyncTransitionToProject()
   {
      // With no project loaded the choice stays here only; it is pushed later only when a setter
      // runs again.
      Domain.Project.Project? proj = _project?.Project;
      if (proj is null)
         return;

      // Any enum value not listed falls back to code 0, the same as Scene.
      proj.TransitionType = _selectedTransitionType switch
      {
         SceneTransitionType.Scene          => 0,
         SceneTransitionType.Fade           => 1,
         SceneTransitionType.Zoom           => 2,
         SceneTransitionType.Flip           => 3,
         SceneTransitionType.ZoomAndSlide   => 4,
         SceneTransitionType.Scale          => 5,
         _                                  => 0
      };
      proj.TransitionDurationMs = _selectedDuration;
   }

   /// <summary>
   /// Gets available transition types
   /// </summary>
   public ImmutableArray<SceneTransitionType> AvailableTransitionTypes => s_transitionTypes;

   /// <summary>
   /// Gets available duration presets
   /// </summary>
   public ImmutableArray<int> AvailableDurations => s_durations;

   /// <summary>
   /// Command to set transition type
   /// </summary>
   public ICommand SetTransitionTypeCommand =>
      _setTransitionTypeCommand ??=
      new Command<SceneTransitionType>(SetTransitionType);

   /// <summary>
   /// Command to set transition duration
   /// </summary>
   public ICommand SetDurationCommand =>
      _setDurationCommand ??=
      new Command<int>(SetDuration);

   private void SetTransitionType(SceneTransitionType type)
   {
      SelectedTransitionType = type;
   }

   private void SetDuration(int duration)
   {
      SelectedDuration = duration;
   }

   /// <summary>
   /// Applies a pre-defined transition preset
   /// </summary>
   public void ApplyAnimationPreset(string presetName)
   {
      // Matching ignores case, so "Smooth" and "SMOOTH" pick the same preset, and unknown names
      // get Scene at 300 ms. Each case sets type then duration, so the project is synced twice.
      switch (presetName.ToLowerInvariant())
      {
         case "project":
            SelectedTransitionType = SceneTransitionType.Scene;
            SelectedDuration = 400;
            break;
         case "demo":
            SelectedTransitionType = SceneTransitionType.Zoom;
            SelectedDuration = 300;
            break;
         case "smooth":
            SelectedTransitionType = SceneTransitionType.Fade;
            SelectedDuration = 500;
            break;
         case "dynamic":
            SelectedTransitionType = SceneTransitionType.Flip;
            SelectedDuration = 600;
            break;
         default:
            SelectedTransitionType = SceneTransitionType.Scene;
            SelectedDuration = 300;
            break;
      }
   }

   /// <summary>
   /// Every enum value, wrapped as an immutable array without copying the array from ToArray.
   /// </summary>
   private static readonly ImmutableArray<SceneTransitionType> s_transitionTypes =
      ImmutableCollectionsMarshal.AsImmutableArray(Enum.GetValues<SceneTransitionType>().ToArray());

   /// <summary>
   /// Each preset lies inside the 100–2000 ms clamp, so choosing one stores it unchanged.
   /// </summary>
   private static readonly ImmutableArray<int> s_durations =
      [150, 200, 300, 400, 500, 700, 1000];
}
