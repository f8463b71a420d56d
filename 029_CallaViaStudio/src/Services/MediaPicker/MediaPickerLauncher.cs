/*
 * Builds a replace-mode media picker for one scene element and shows it. OpenForReplace gathers
 * the project, resource manager, operation scopes and undoable operations from the main view
 * model. It then builds a replace target whose callbacks are posted to the Avalonia UI thread and
 * whose replacement element becomes the main selection. Finally, OpenWindow binds a new picker
 * view model to a new window.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.MediaPicker;

namespace CallaVia.Studio.Services.MediaPicker;

/// <summary>
/// Opens the media picker and wires it to the right
/// <see cref="IMediaPickerTarget"/> for the caller.
/// </summary>
public sealed class MediaPickerLauncher
{
    private readonly IMediaLibraryClient _media;
    private readonly IEditorMediaDownloader _downloader;

    public MediaPickerLauncher(IMediaLibraryClient media, IEditorMediaDownloader downloader)
    {
        _media = media ?? throw new ArgumentNullException(nameof(media));
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
    }

    public void OpenForReplace(
        MainViewModel main,
        Scene scene,
        SceneElement element,
        MediaProperties properties,
        Window? owner)
    {
        // Each failed precondition here and below returns silently without opening a window.
        if (main is null || scene is null || element is null || properties is null)
        {
            return;
        }

        Project? project = main.Project?.Project;
        Domain.Resources.IResourceManager? resources = main.Project?.ResourceManager;
        ISceneOperationScopes? operationScopes = main.Project?.OperationScopes;
        IUndoableSceneOperations? undoableOperations = main.Project?.UndoableOps;
        if (project is null || resources is null || operationScopes is null || undoableOperations is null)
        {
            return;
        }

        // These checks mirror the replace target's constructor, which would throw for a non-media
        // element; the reference check also skips a properties object that no longer belongs to
        // the element.
        if (element.Type is not (ElementType.Video or ElementType.Audio) ||
            !ReferenceEquals(element.Properties, properties))
        {
            return;
        }

        // The same dispatch delegate is passed to both the target and the view model.
        Action<Action> dispatch = action => Dispatcher.UIThread.Post(action);
        var target = new MediaElementReplaceTarget(
            _downloader,
            project,
            resources,
            operationScopes,
            undoableOperations,
            scene,
            element,
            properties,
            replacement => main.Selection.SelectedElements = new[] { replacement },
            dispatch);
        OpenWindow(target, owner, dispatch);
    }

    private void OpenWindow(IMediaPickerTarget target, Window? owner, Action<Action>? dispatch)
    {
        var viewModel = new MediaPickerViewModel(_media, target, dispatch);
        var window = new MediaPickerWindow { DataContext = viewModel };
        // With an owner the picker opens as a dialog over that window; without one it opens as a
        // standalone window.
        if (owner is not null)
        {
            window.ShowDialog(owner);
        }
        else
        {
            window.Show();
        }
    }
}
