/*
 * Adapts the MCP bridge interface to the app. Element add and remove go through the project view
 * model's undoable operations, while slide add, remove, move and retitle go to the slide document
 * service. Each method forwards its arguments unchanged and returns the service's result.
 */
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.Services.Mcp;

internal sealed class UndoableSceneOperationsBridge : IUndoableSceneOperationsBridge
{
    private readonly ProjectViewModel _projectViewModel;
    private readonly McpSlideDocumentService _slides;

    public UndoableSceneOperationsBridge(ProjectViewModel projectViewModel, McpSlideDocumentService slides)
    {
        _projectViewModel = projectViewModel ?? throw new ArgumentNullException(nameof(projectViewModel));
        // Unlike the view model, the slide service is not null-checked here, so a null one
        // surfaces only when a slide method is called.
        _slides = slides;
    }

    public void AddElement(Scene scene, SceneElement element)
    {
        _projectViewModel.UndoableOps.AddElement(scene, element);
    }

    public void RemoveElement(Scene scene, SceneElement element)
    {
        _projectViewModel.UndoableOps.RemoveElement(scene, element);
    }

    public void AddSlide(Scene scene, int? insertIndex, CancellationToken cancellationToken = default)
    {
        _slides.AddSlide(scene, insertIndex, cancellationToken);
    }

    public bool RemoveSlide(int index, CancellationToken cancellationToken = default)
    {
        return _slides.RemoveSlide(index, cancellationToken);
    }

    public bool MoveSlide(int from, int to, CancellationToken cancellationToken = default)
    {
        return _slides.MoveSlide(from, to, cancellationToken);
    }

    public void SetSlideTitle(Scene scene, string title, CancellationToken cancellationToken = default)
    {
        // This is the only slide method that checks its scene argument before forwarding.
        ArgumentNullException.ThrowIfNull(scene);
        _slides.SetSlideTitle(scene, title, cancellationToken);
    }
}
