/*
 * Gathers the studio state that keypad keys display into one StudioControlSnapshot, and expands a
 * selection to whole groups. CaptureSnapshot first reads light, device, chromakey, Wake-on-LAN and
 * TV state, because both the detached and the attached snapshot carry them; with no main view
 * attached it returns the Detached template with only those fields filled. When attached, it
 * derives selection flags from the current scene's z-order and reads drawing, teleprompter and
 * recording state. ExpandSelectedGroups is a separate helper that turns seed elements into their
 * full groups in z-order.
 */
using System.Globalization;
using Avalonia.Media;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Services.LightControl;

namespace CallaVia.Studio.Services.StreamDeck;

public sealed partial class StudioCommandDispatcher
{
    /// <summary>
    /// The seeds plus every element that shares a group with one of them, in z-order, each once.
    /// </summary>
    private static List<SceneElement> ExpandSelectedGroups(Scene scene, IEnumerable<SceneElement> seeds)
    {
        // Seeds not in the scene are dropped and repeats removed before their group ids are
        // collected; seeds without a group add no group.
        var seedList = seeds.Where(scene.Elements.Contains).Distinct().ToList();
        var groups = seedList.Select(element => element.GroupId).Where(id => id is not null).ToHashSet(StringComparer.Ordinal);
        // Walking scene.Elements rather than the seeds keeps only scene members, then sorts them
        // by ZIndex; an element with no group is included only if it is itself a seed. E.g. seed A
        // in group g pulls in B and C of g, and the result is A, B and C by ascending ZIndex.
        return scene.Elements
            .Where(element => seedList.Contains(element) || element.GroupId is not null && groups.Contains(element.GroupId))
            .OrderBy(element => element.ZIndex)
            .ToList();
    }

    /// <summary>
    /// Reads everything the keys show from the attached studio on the UI thread; without one, the
    /// detached state with the device lists filled in.
    /// </summary>
    private StudioControlSnapshot CaptureSnapshot()
    {
        // Device and light state are read before the attach check so the detached snapshot reports
        // them too.
        var devices = CaptureDeviceStates(_lightControl);
        // All-on requires at least one device and every device's IsOn to be exactly true; a null
        // state counts as off, and an empty device list reports the lights as off.
        var lights = (
            Available: IsLightAvailable(null), Enabled: _lightControl.Devices.Count > 0 && _lightControl.Devices.All(device => device.IsOn == true),
            Main: (Available: IsLightGroupAvailable(LightRole.Main), Enabled: IsLightGroupEnabled(LightRole.Main)),
            Background: (Available: IsLightGroupAvailable(LightRole.Background), Enabled: IsLightGroupEnabled(LightRole.Background)),
            Rim: (Available: IsLightGroupAvailable(LightRole.Rim), Enabled: IsLightGroupEnabled(LightRole.Rim)));
        // Read once into a local so the null check and every later read use the same reference.
        var main = _main;
        if (main is null)
            return StudioControlSnapshot.Detached with
            {
                Devices = devices,
                IsLightAvailable = lights.Available, IsLightEnabled = lights.Enabled,
                IsMainLightAvailable = lights.Main.Available, IsMainLightEnabled = lights.Main.Enabled,
                IsBackgroundLightAvailable = lights.Background.Available, IsBackgroundLightEnabled = lights.Background.Enabled,
                IsRimLightAvailable = lights.Rim.Available, IsRimLightEnabled = lights.Rim.Enabled,
                IsChromakeyEnabled = _chromakey.IsEnabled,
                HasWakeOnLanTargets = _wakeOnLan?.HasTargets ?? false, IsWakeOnLanSending = _wakeOnLan?.IsBusy ?? false,
                HasAndroidTvTargets = _androidTv?.HasTargets ?? false, IsAndroidTvBusy = _androidTv?.IsBusy ?? false
            };

        var project = main.Project.Project;
        var scene = project.CurrentScene;
        // Selection is limited to elements of the current scene, and is empty with no scene;
        // locked elements count for HasSelection and for pinning, but not for move, duplicate,
        // delete or group.
        var selection = scene is null ? [] : main.Selection.SelectedElements.Where(element => scene.Elements.Contains(element)).ToArray();
        var unlocked = selection.Where(element => !element.IsLocked).ToArray();
        // Moving up is possible unless the highest unlocked selected element is already last in
        // this order, and moving down unless the lowest is already first. E.g. for order A, B, C
        // with unlocked selection B and C, C is last so up is off, while B is not first so down is
        // on.
        var order = scene?.Elements.OrderBy(element => element.ZIndex).ToList() ?? [];
        var drawing = main.DrawingSettings;
        var teleprompter = main.Teleprompter.GlobalTeleprompter;
        string tool = main.CurrentTool.Name();
        // Recording and streaming share one IsChangingState flag, which also blocks CanStream.
        // Duration is formatted hh:mm:ss with the invariant culture, e.g. 1 h 2 min 3 s gives
        // "01:02:03". Bold counts any weight from Bold up, and italic counts any style but Normal.
        return new StudioControlSnapshot(
            IsAttached: true,
            CurrentSlideIndex: project.CurrentSceneIndex,
            SlideCount: project.Scenes.Count,
            CanUndo: main.Project.CanUndo,
            CanRedo: main.Project.CanRedo,
            IsRecording: main.RecordingStatus.IsRecording,
            IsRecordingChanging: _recording.IsChangingState,
            RecordingDuration: main.RecordingStatus.Duration.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture),
            IsStreaming: _recording.IsPrimaryStreaming,
            IsStreamingChanging: _recording.IsChangingState,
            CanStream: !_recording.IsChangingState,
            CurrentTool: tool,
            DrawingColorHex: drawing.DrawingColorHex,
            DrawingThickness: drawing.Thickness,
            DrawingOpacity: drawing.Opacity,
            DrawingPresetId: drawing.SelectedPresetId,
            ShapeHasFill: drawing.ShapeHasFill,
            IsStudioMode: main.IsStudioMode,
            HasSelection: selection.Length > 0,
            CanMoveSelectionUp: unlocked.Length > 0 && order.Count > 0 && !ReferenceEquals(order[^1], unlocked.MaxBy(element => element.ZIndex)),
            CanMoveSelectionDown: unlocked.Length > 0 && order.Count > 0 && !ReferenceEquals(order[0], unlocked.MinBy(element => element.ZIndex)),
            CanDuplicateSelection: unlocked.Length > 0,
            CanDeleteSelection: unlocked.Length > 0,
            CanPinSelection: selection.Length == 1,
            CanGroupSelection: unlocked.Length > 1,
            CanUngroupSelection: unlocked.Any(element => element.GroupId is not null),
            IsTeleprompterOpen: main.Teleprompter.HasActiveViewer,
            IsTeleprompterPlaying: teleprompter.IsPlaying,
            TeleprompterSpeed: teleprompter.ScrollSpeed,
            TeleprompterFontSize: teleprompter.FontSize,
            TeleprompterFontFamily: teleprompter.FontFamily.Name,
            TeleprompterTextColorHex: teleprompter.Color.ToString(),
            TeleprompterBackgroundColorHex: teleprompter.BackgroundColor.ToString(),
            IsTeleprompterMirrored: teleprompter.IsMirrored,
            IsTeleprompterBold: teleprompter.FontWeight >= FontWeight.Bold,
            IsTeleprompterItalic: teleprompter.FontStyle != FontStyle.Normal,
            IsTeleprompterUnderlined: teleprompter.IsUnderlined,
            TeleprompterTextAlignment: teleprompter.TextAlignment.ToString(),
            TeleprompterHorizontalPadding: teleprompter.HorizontalPaddingPercent,
            TeleprompterBackgroundOpacity: teleprompter.BackgroundOpacity,
            IsChromakeyEnabled: _chromakey.IsEnabled,
            IsLightEnabled: lights.Enabled,
            IsLightAvailable: lights.Available,
            IsMainLightEnabled: lights.Main.Enabled,
            IsMainLightAvailable: lights.Main.Available,
            IsBackgroundLightEnabled: lights.Background.Enabled,
            IsBackgroundLightAvailable: lights.Background.Available,
            IsRimLightEnabled: lights.Rim.Enabled,
            IsRimLightAvailable: lights.Rim.Available,
            CanCreateSlide: main.Project.CreateSlideCommand.CanExecute(null),
            CanDeleteSlide: main.Project.DeleteSlideCommand.CanExecute(null),
            ToolColorHex: GetToolColor(drawing, main.CurrentTool),
            HasTeleprompterViewer: main.Teleprompter.HasActiveViewer,
            Devices: devices,
            IsTeleprompterProjectionEnabled: teleprompter.IsProjectionEnabled,
            HasWakeOnLanTargets: _wakeOnLan?.HasTargets ?? false,
            IsWakeOnLanSending: _wakeOnLan?.IsBusy ?? false,
            HasAndroidTvTargets: _androidTv?.HasTargets ?? false,
            IsAndroidTvBusy: _androidTv?.IsBusy ?? false)
        {
            // The countdown reads 0 whenever no countdown is running, whatever CountdownSeconds
            // holds.
            RecordingCountdownSeconds = main.RecordingStatus.IsCountingDown ? main.RecordingStatus.CountdownSeconds : 0,
            SelectedShapeTool = _appSettings.StreamDeck.SelectedShapeTool,
            RectangleHasFill = drawing.RectangleHasFill,
            CircleHasFill = drawing.CircleHasFill,
            ShapeOutlineColorHex = drawing.ShapeOutlineColorHex,
            ShapeFillColorHex = drawing.FillColorHex,
            LineColorHex = drawing.LineColorHex,
            IsLineCurved = drawing.LineRouting == GeometricLineRouting.Curved
        };
    }

    /// <summary>
    /// A device counts as available when its on/off state is known (IsOn not null); a null role
    /// matches every device.
    /// </summary>
    private bool IsLightAvailable(LightRole? role) =>
        _lightControl.Devices.Any(device => (role is null || device.Role == role) && device.IsOn is not null);
}
