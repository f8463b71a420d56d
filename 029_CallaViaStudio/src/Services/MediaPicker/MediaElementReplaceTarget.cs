/*
 * Swaps the media file behind one existing video or audio element once the picker finishes
 * importing. The constructor captures the scene, the element and its current properties object. On
 * completion the UI-thread callback first checks that this exact element and properties instance
 * still exist. It then either edits the source in place under a property undo scope or, when the
 * picked kind differs from the element's type, builds a replacement element through the undoable
 * operations and hands it to the selection callback.
 */
using System.Linq;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Services;
using CallaVia.Studio.Services.EditorApi;

namespace CallaVia.Studio.Services.MediaPicker;

/// <summary>
/// Replaces the media source of an existing video/audio element.  The
/// element's existing <see cref="MediaProperties"/> are kept — only Source
/// is swapped — so playback flags, volume and stretch carry over.
/// </summary>
public sealed class MediaElementReplaceTarget : MediaPickerTargetBase
{
    private const string UndoLabel = "Заменить медиафайл";

    private readonly Scene _scene;
    private readonly SceneElement _element;
    /// <summary>
    /// The exact properties instance the element held when the picker opened; it serves as an
    /// identity check at completion and as the source of copied settings.
    /// </summary>
    private readonly MediaProperties _properties;
    private readonly ISceneOperationScopes _operationScopes;
    private readonly IUndoableSceneOperations _undoableOperations;
    private readonly Action<SceneElement> _selectReplacement;
    private readonly MediaPickerKind _preferredKind;

    public MediaElementReplaceTarget(
        IEditorMediaDownloader downloader,
        Project project,
        IResourceManager resources,
        ISceneOperationScopes operationScopes,
        IUndoableSceneOperations undoableOperations,
        Scene scene,
        SceneElement element,
        MediaProperties properties,
        Action<SceneElement> selectReplacement,
        Action<Action> dispatch)
        : base(downloader, project, resources, dispatch)
    {
        _operationScopes = operationScopes ?? throw new ArgumentNullException(nameof(operationScopes));
        _undoableOperations = undoableOperations ?? throw new ArgumentNullException(nameof(undoableOperations));
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _element = element ?? throw new ArgumentNullException(nameof(element));
        _properties = properties ?? throw new ArgumentNullException(nameof(properties));
        _selectReplacement = selectReplacement ?? throw new ArgumentNullException(nameof(selectReplacement));
        // Fixes the preferred kind from the element's type; any other element type throws here, so
        // a constructed target always holds a video or audio element.
        _preferredKind = element.Type switch
        {
            ElementType.Video => MediaPickerKind.Video,
            ElementType.Audio => MediaPickerKind.Audio,
            _ => throw new ArgumentException("Only video and audio elements are supported.", nameof(element))
        };
    }

    public override MediaPickerMode Mode => MediaPickerMode.Replace;

    /// <summary>
    /// The grid is not constrained: picking the other media kind turns the
    /// element into an element of that kind.
    /// </summary>
    public override MediaPickerKind? KindFilter => null;

    /// <summary>
    /// Supplies the kind captured in the constructor, so a video element prefers Video and an audio
    /// element prefers Audio.
    /// </summary>
    protected override MediaPickerKind? PreferredAmbiguousKind => _preferredKind;

    protected override bool ApplyImportedOnUiThread(MediaImportResult import, MediaPickerKind kind)
    {
        // Cancellation is observed before and during import. This final UI
        // guard prevents completion from installing a source after either an
        // API response or concurrent editor action removed the exact target.
        bool pinned = Project.PinnedElements.Contains(_element);
        // Comparing by reference means that if the element's properties were swapped for another
        // instance since the picker opened, the import is dropped and false is returned, even if
        // the new instance has equal values.
        if ((!_scene.Elements.Contains(_element) && !pinned) ||
            !ReferenceEquals(_element.Properties, _properties))
        {
            return false;
        }

        // Any kind other than Video maps to Audio.
        ElementType targetType = kind == MediaPickerKind.Video
            ? ElementType.Video
            : ElementType.Audio;
        // A kind change cannot be done in place, so the element is replaced by a new one of the
        // target type carrying copied settings, and undo restores the original element.
        if (targetType != _element.Type)
        {
            // Working on a copy leaves the captured properties untouched on the original element
            // for undo.
            MediaProperties properties = CloneSettings(_properties);
            SetSource(properties, Project, import);
            var replacement = SceneElementContentReplacement.Create(
                _element,
                targetType,
                properties);
            if (pinned)
            {
                _undoableOperations.ReplacePinnedElement(
                    Project,
                    _element,
                    replacement);
            }
            else
            {
                _undoableOperations.ReplaceElement(
                    _scene,
                    _element,
                    replacement);
            }

            // Selection moves to the new element because the old one has been replaced in the
            // scene or pinned list.
            _selectReplacement(replacement);
            return true;
        }

        // For the same kind, the existing properties object is mutated inside a scope that covers
        // only this element, and the scope ends when the using block exits after the source is
        // set.
        using (_operationScopes.BeginPropertyOperation(
                _scene,
                new[] { _element },
                UndoLabel))
        {
            SetSource(_properties, Project, import);
        }
        return true;
    }

    /// <summary>
    /// Copies the playback and display settings but not the source, which the caller sets right
    /// after; any MediaProperties member not listed here starts at its default on the replacement.
    /// </summary>
    private static MediaProperties CloneSettings(MediaProperties source)
    {
        return new MediaProperties
        {
            IsPlaying = source.IsPlaying,
            Autoplay = source.Autoplay,
            Loop = source.Loop,
            Volume = source.Volume,
            Stretch = source.Stretch,
            Rotation = source.Rotation,
            HideOverlay = source.HideOverlay,
            ShowName = source.ShowName,
            ShowSoundIcon = source.ShowSoundIcon
        };
    }
}
