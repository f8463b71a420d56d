/*
 * Mirrors the current scene's speaker guide settings into bindable properties and turns every edit
 * into a SetSceneSpeakerCommand run through the undo/redo history, so this view model never writes
 * scene metadata directly. Attach hooks the project and its scene list, and RefreshScene follows
 * CurrentScene, moving the scene and metadata subscriptions to the new objects. Each of these
 * notifications ends in NotifySettings, which re-raises all derived properties. Setters and
 * commands build new settings from GetSettings, which falls back to SceneSpeakerSettings.Default
 * when the scene has none, and hand them to Change. The two apply-to-all commands batch the edits
 * for every scene into one history command.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.ViewModels;

/// <summary>Exposes and edits the current scene's speaker guide settings.</summary>
public sealed class SpeakerGuideViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Set only by the owner constructor; while present, a swap of the owner's Project or
    /// UndoRedoManager re-runs Attach.
    /// </summary>
    private ProjectViewModel? _owner;
    private CallaVia.Studio.Domain.Project.Project? _project;
    private IUndoRedoManager? _history;
    private Scene? _scene;
    private SceneMetadata? _metadata;
    /// <summary>
    /// Without Attach there is no scene or history, so HasScene is false and Change drops every
    /// edit.
    /// </summary>
    public SpeakerGuideViewModel()
    {
        SelectPositionCommand = new Command<SpeakerGuidePosition>(SelectPosition);
        HideCommand = new Command(Hide);
        ApplyToAllCommand = new Command(ApplyToAll);
        ApplyColorToAllCommand = new Command(ApplyColorToAll);
    }

    public SpeakerGuideViewModel(ProjectViewModel owner) : this()
    {
        _owner = owner;
        _owner.PropertyChanged += OnOwnerChanged;
        Attach(owner.Project, owner.UndoRedoManager);
    }
    public SpeakerGuideViewModel(CallaVia.Studio.Domain.Project.Project project, IUndoRedoManager history) : this() => Attach(project, history);
    public ICommand SelectPositionCommand { get; }
    public ICommand HideCommand { get; }
    public ICommand ApplyToAllCommand { get; }
    public ICommand ApplyColorToAllCommand { get; }
    public bool HasScene => _scene is not null;
    public bool ShowGuide => true;
    public SpeakerGuidePosition? SelectedPosition
    {
        // Yields the preset when visible at a preset, null when visible with no preset Position,
        // and None when hidden, so a hidden guide selects the None option.
        get => IsVisible && !HasCustomPosition ? Position : IsVisible ? null : SpeakerGuidePosition.None;
        // Null is ignored, and choosing the value already shown issues no command.
        set { if (value is { } candidate && candidate != SelectedPosition) SelectPosition(candidate); }
    }
    /// <summary>
    /// True only when speaker settings exist with a null Position; missing settings count as not
    /// custom.
    /// </summary>
    public bool HasCustomPosition => _metadata?.Speaker is { Position: null };
    public Rect2D? NormalizedBounds => _metadata is null ? null : GetSettings().NormalizedBounds;
    /// <summary>
    /// None still needs an asset to show, so it falls back to Center.
    /// </summary>
    public SpeakerGuidePosition GuideAssetPosition => Position == SpeakerGuidePosition.None ? SpeakerGuidePosition.Center : Position;
    public SpeakerGuidePosition Position
    {
        // Missing metadata, missing settings and a null Position all map to None.
        get => _metadata?.Speaker?.Position switch
        {
            SceneSpeakerPosition.Left => SpeakerGuidePosition.Left,
            SceneSpeakerPosition.Center => SpeakerGuidePosition.Center,
            SceneSpeakerPosition.Right => SpeakerGuidePosition.Right,
            _ => SpeakerGuidePosition.None
        };
        set => SelectPosition(value);
    }
    public bool IsVisible
    {
        // A scene with no speaker settings reads as hidden.
        get => _metadata?.Speaker is { IsHidden: false };
        set
        {
            if (value == IsVisible) return;
            Change(GetSettings().WithVisibility(value));
        }
    }

    public bool HideInFullscreen
    {
        get => _metadata?.Speaker?.HideInFullscreen == true;
        // There is no equality guard here; Change drops the value when the resulting settings
        // equal the current ones.
        set => Change(GetSettings().WithHidden(value));
    }
    public ColorRgba? GuideColor => _metadata?.Speaker?.Color ?? SceneSpeakerSettings.DefaultColor;
    public bool IsInverted
    {
        get => _metadata?.Speaker?.IsInverted == true;
        set
        {
            if (value != IsInverted) Change(GetSettings().WithInversion(value));
        }
    }
    public string ColorHex
    {
        get
        {
            var color = GuideColor ?? SceneSpeakerSettings.DefaultColor;
            // Alpha comes first: A=255, R=255, G=0, B=0 gives "#FFFF0000".
            return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }
        set
        {
            // Unparsable text, and text equal to the current hex ignoring case, are dropped, so
            // re-entering the displayed value adds no history entry.
            if (!Color.TryParse(value, out var color) || string.Equals(value, ColorHex, StringComparison.OrdinalIgnoreCase)) return;
            Change(GetSettings().WithColor(new ColorRgba(color.R, color.G, color.B, color.A)));
        }
    }

    public void Attach(CallaVia.Studio.Domain.Project.Project project, IUndoRedoManager history)
    {
        // Detaching first unhooks the previous project, so repeated Attach calls don't stack
        // handlers.
        DetachProject();
        _project = project;
        _history = history;
        _project.PropertyChanged += OnProjectChanged;
        _project.Scenes.CollectionChanged += OnSlidesChanged;
        RefreshScene();
    }
    private SceneSpeakerSettings GetSettings() => _metadata?.Speaker ?? SceneSpeakerSettings.Default;
    /// <summary>
    /// None means hide rather than a position; any value other than Left, Center or Right throws.
    /// </summary>
    private void SelectPosition(SpeakerGuidePosition position)
    {
        if (position == SpeakerGuidePosition.None) { Hide(); return; }
        var selected = position switch { SpeakerGuidePosition.Left => SceneSpeakerPosition.Left, SpeakerGuidePosition.Center => SceneSpeakerPosition.Center, SpeakerGuidePosition.Right => SceneSpeakerPosition.Right, _ => throw new ArgumentOutOfRangeException(nameof(position)) };
        // Position and visibility are set together in one command, so a hidden guide reappears at
        // the chosen preset.
        Change(GetSettings().WithPosition(selected).WithVisibility(true));
        IsVisible = true;
    }
    private void Hide() => IsVisible = false;
    private void Change(SceneSpeakerSettings settings)
    {
        // Needs both a scene and a history; settings that compare equal to the current ones are
        // skipped, so no empty undo entry is recorded.
        if (_scene is null || _history is null || _metadata?.Speaker == settings) return;
        _history.ExecuteCommand(new SetSceneSpeakerCommand(new[] { (_scene, settings) }, LocalizationManager.Instance.Get("SceneSpeakerTitle")));
    }
    private void ApplyToAll()
    {
        if (_project is null || _scene is null || _history is null) return;
        // Copies the current scene's geometry, fullscreen flag and hidden flag to every scene,
        // while each scene keeps its own Color and IsInverted. Scenes that already match are
        // filtered out, nothing runs if none differ, and the rest form one command that is undone
        // together.
        var source = GetSettings(); var changes = _project.Scenes
            .Select(s => { var current = s.Metadata.Speaker ?? SceneSpeakerSettings.Default; return (Scene: s, Settings: new SceneSpeakerSettings(source.X, source.Y, source.Width, source.Height, source.HideInFullscreen, current.Color, source.IsHidden, current.IsInverted, null)); })
            .Where(c => c.Scene.Metadata.Speaker != c.Settings).ToArray();
        if (changes.Length == 0) return;
        _history.ExecuteCommand(new SetSceneSpeakerCommand(changes, LocalizationManager.Instance.Get("SceneSpeakerApplyAll")));
    }
    private void ApplyColorToAll()
    {
        if (_project is null || _scene is null || _history is null) return;
        var color = GuideColor ?? SceneSpeakerSettings.DefaultColor;
        // Scenes without settings start from the default in hidden state, so receiving the color
        // doesn't make their guide appear; both color and inversion come from the current scene.
        var changes = _project.Scenes
            .Select(s => new { Scene = s, Settings = (s.Metadata.Speaker ?? SceneSpeakerSettings.Default.WithVisibility(false)).WithColor(color).WithInversion(IsInverted) })
            .Where(c => c.Scene.Metadata.Speaker != c.Settings)
            .Select(c => (c.Scene, c.Settings))
            .ToArray();
        if (changes.Length == 0) return;
        _history.ExecuteCommand(new SetSceneSpeakerCommand(changes, LocalizationManager.Instance.Get("SceneSpeakerApplyColorAll")));
    }
    /// <summary>
    /// Replacing either object on the owner re-attaches this view model to the new pair.
    /// </summary>
    private void OnOwnerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { if (_owner is not null && e.PropertyName is nameof(ProjectViewModel.Project) or nameof(ProjectViewModel.UndoRedoManager)) Attach(_owner.Project, _owner.UndoRedoManager); }
    private void OnProjectChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName == nameof(CallaVia.Studio.Domain.Project.Project.CurrentScene)) RefreshScene(); }
    private void OnSlidesChanged(object? sender, NotifyCollectionChangedEventArgs e) => RefreshScene();
    /// <summary>
    /// A replaced Metadata object has to be resubscribed, so the whole scene is refreshed rather
    /// than only notified.
    /// </summary>
    private void OnSceneChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName == nameof(Scene.Metadata)) RefreshScene(); }
    /// <summary>
    /// Only Speaker or Size re-raise the properties; the watched objects stay the same, so no
    /// resubscription is needed.
    /// </summary>
    private void OnMetadataChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName is nameof(SceneMetadata.Speaker) or nameof(SceneMetadata.Size)) NotifySettings(); }
    private void RefreshScene()
    {
        // Unhook the old scene and metadata before switching, otherwise stale objects would keep
        // calling into this view model.
        if (_metadata is not null) _metadata.PropertyChanged -= OnMetadataChanged;
        if (_scene is not null) _scene.PropertyChanged -= OnSceneChanged;
        _scene = _project?.CurrentScene;
        _metadata = _scene?.Metadata;
        if (_metadata is not null) _metadata.PropertyChanged += OnMetadataChanged;
        if (_scene is not null) _scene.PropertyChanged += OnSceneChanged;
        NotifySettings();
    }
    /// <summary>
    /// Every exposed value reads _metadata, so all of them are re-raised after any change.
    /// </summary>
    private void NotifySettings()
    {
        OnPropertyChanged(nameof(HasScene));
        OnPropertyChanged(nameof(IsVisible)); OnPropertyChanged(nameof(Position));
        OnPropertyChanged(nameof(SelectedPosition)); OnPropertyChanged(nameof(GuideAssetPosition)); OnPropertyChanged(nameof(NormalizedBounds));
        OnPropertyChanged(nameof(HasCustomPosition));
        OnPropertyChanged(nameof(HideInFullscreen));
        OnPropertyChanged(nameof(GuideColor)); OnPropertyChanged(nameof(IsInverted)); OnPropertyChanged(nameof(ColorHex));
    }
    /// <summary>
    /// Clearing _project before RefreshScene leaves the scene null, which also unhooks the scene
    /// and metadata handlers.
    /// </summary>
    private void DetachProject() { if (_project is not null) { _project.PropertyChanged -= OnProjectChanged; _project.Scenes.CollectionChanged -= OnSlidesChanged; } _project = null; _history = null; RefreshScene(); }
    /// <summary>
    /// Unhooks the owner first so its later changes can't re-attach after disposal.
    /// </summary>
    public void Dispose() { if (_owner is not null) _owner.PropertyChanged -= OnOwnerChanged; _owner = null; DetachProject(); }
}
