/*
 * Replaces the picture of an existing image element after the shared base has downloaded and
 * imported the new one. On the UI thread it first rechecks three things: the element is still in
 * its scene or pinned, it is still an image, and it still holds the same properties. It then sets
 * the new image source inside one property operation labelled for undo. Any formula data on the
 * element is cleared in that same operation.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Services;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.EditorApi;

namespace CallaVia.Studio.Services.AiImages;

/// <summary>
/// Заменяет <see cref="ImageProperties.ImagePath"/> существующей image-карточки одной
/// операцией свойств через <see cref="ISceneOperationScopes"/>.
/// </summary>
/// <remarks>
/// Перед заменой проверяется, что элемент всё ещё находится в сцене (или закреплён), остаётся
/// картинкой и сохраняет прежний объект свойств.
/// </remarks>
public sealed class ImageElementReplaceTarget : ImagePickerTargetBase
{
    private const string UndoLabel = "Заменить изображение";

    private readonly Scene _scene;
    private readonly SceneElement _element;
    private readonly ImageProperties _properties;
    private readonly ISceneOperationScopes _operationScopes;

    public ImageElementReplaceTarget(
        IEditorImageDownloader downloader,
        CallaVia.Studio.Domain.Project.Project project,
        IResourceManager resources,
        ISceneOperationScopes operationScopes,
        Scene scene,
        SceneElement element,
        ImageProperties properties,
        Action<Action> dispatch)
        : base(downloader, project, resources, dispatch)
    {
        _operationScopes = operationScopes ?? throw new ArgumentNullException(nameof(operationScopes));
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _element = element ?? throw new ArgumentNullException(nameof(element));
        _properties = properties ?? throw new ArgumentNullException(nameof(properties));
    }

    public override ImagePickerMode Mode => ImagePickerMode.Replace;

    protected override bool ApplyImportedOnUiThread(
        MediaImportResult import,
        string sourcePath)
    {
        var isPinned = Project.PinnedElements.Contains(_element);
        // A pinned element passes even when it is not in the scene's element list; in every case a
        // type change or a different properties object refuses the replace.
        if ((!(Project.Scenes.Contains(_scene) && _scene.Elements.Contains(_element)) && !isPinned)
            || _element.Type != ElementType.Image
            || _element.Properties != _properties)
        {
            DiagnosticsLogger.Warn("ImagePicker", "Replace: исходный image-элемент больше не существует в сцене");
            return false;
        }

        // The source change and the formula reset both happen inside this one scope for the scene
        // and element, so they form a single operation under UndoLabel.
        using (_operationScopes.BeginPropertyOperation(_scene, new[] { _element }, UndoLabel))
        {
            SetImageSource(_properties, Project, import);
            // The formula fields are reset only for elements flagged as formulas; other image
            // elements keep their properties apart from the new source.
            if (_properties.IsFormula)
            {
                // Новая картинка снимает с элемента данные формулы.
                _properties.FormulaVersion = 0;
                _properties.FormulaLatex = string.Empty;
                _properties.FormulaColor = string.Empty;
            }
        }

        return true;
    }
}
