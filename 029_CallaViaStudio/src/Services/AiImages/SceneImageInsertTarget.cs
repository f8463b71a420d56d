/*
 * Adds a picked image to a scene as a new image element. The scene is the one given at
 * construction, or otherwise the project's current scene, and an optional callback can veto the
 * insert at apply time. The element's size is read from the prepared file, either as an SVG
 * document or as a bitmap. CalculateBounds then scales it and centres it on the given point or on
 * the scene's middle.
 */
using Avalonia.Media.Imaging;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Services;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Services.EditorApi;

namespace CallaVia.Studio.Services.AiImages;

/// <summary>
/// Вставляет картинку новой image-карточкой сцены через
/// <see cref="IUndoableSceneOperations.AddElement"/>; размер берётся из картинки и
/// вписывается относительно центра сцены или заданной точки.
/// </summary>
public sealed class SceneImageInsertTarget : ImagePickerTargetBase
{
    private readonly IUndoableSceneOperations _undoableOps;
    private readonly Scene? _targetScene;
    private readonly Vector2D? _center;
    private readonly Func<bool>? _canApply;
    private readonly bool _ensureMinimumCanvasSize;

    public SceneImageInsertTarget(
        IEditorImageDownloader downloader,
        CallaVia.Studio.Domain.Project.Project project,
        IResourceManager resources,
        IUndoableSceneOperations undoableOps,
        Action<Action> dispatch,
        Scene? targetScene = null,
        Vector2D? center = null,
        Func<bool>? canApply = null,
        bool ensureMinimumCanvasSize = false)
        : base(downloader, project, resources, dispatch)
    {
        _undoableOps = undoableOps ?? throw new ArgumentNullException(nameof(undoableOps));
        _targetScene = targetScene;
        _center = center;
        _canApply = canApply;
        _ensureMinimumCanvasSize = ensureMinimumCanvasSize;
    }

    public override ImagePickerMode Mode => ImagePickerMode.Insert;

    protected override bool ApplyImportedOnUiThread(
        MediaImportResult import,
        string sourcePath)
    {
        var scene = _targetScene ?? Project.CurrentScene;
        // The insert is refused when a fixed target scene is no longer in the project, when there
        // is no current scene, or when canApply returns false; a null canApply never blocks it.
        if (scene is null || !Project.Scenes.Contains(scene) || _canApply?.Invoke() == false)
        {
            DiagnosticsLogger.Warn("ImagePicker", "Insert: нет активной сцены");
            return false;
        }

        var properties = new ImageProperties();
        SetImageSource(properties, Project, import);

        var element = new SceneElement(
            Guid.NewGuid().ToString(),
            ElementType.Image,
            CenteredBounds(sourcePath,
                _center ?? new Vector2D(scene.Metadata.Size.Width / 2d, scene.Metadata.Size.Height / 2d),
                scene.Metadata.Size),
            properties) { ZIndex = UndoableSceneOperations.TopZIndex(scene) };

        _undoableOps.AddElement(scene, element);
        return true;
    }

    /// <summary>
    /// Габариты новой картинки по её размеру, вписанные вокруг <paramref name="center"/>.
    /// Если размер не прочитан, используется 960×540.
    /// </summary>
    private Rect2D CenteredBounds(string path, Vector2D center, Size2D canvasSize)
    {
        var width = 960d;
        var height = 540d;
        try
        {
            if (SvgImageDocument.IsSvgPath(path))
            {
                using var input = File.OpenRead(path);
                using var document = SvgImageDocument.Load(input);
                width = document.Width;
                height = document.Height;
            }
            else
            {
                using var bitmap = new Bitmap(path);
                // Bitmaps that report a zero dimension keep the default size. SVG sizes are used
                // as reported, so a zero or non-finite one makes CalculateBounds throw, and
                // DispatchApplyAsync turns that into false.
                if (bitmap.PixelSize.Width > 0 && bitmap.PixelSize.Height > 0)
                {
                    width = bitmap.PixelSize.Width;
                    height = bitmap.PixelSize.Height;
                }
            }
        }
        catch (Exception)
        {
            // Нечитаемый файл — остаются размеры 16:9 по умолчанию.
        }
        return CalculateBounds(
            new Size2D(width, height),
            canvasSize,
            center,
            _ensureMinimumCanvasSize);
    }

    /// <summary>
    /// Throws for a non-positive or non-finite image size, and checks the canvas size only when
    /// ensureMinimumCanvasSize is set.
    /// </summary>
    internal static Rect2D CalculateBounds(
        Size2D imageSize,
        Size2D canvasSize,
        Vector2D center,
        bool ensureMinimumCanvasSize)
    {
        var width = imageSize.Width;
        var height = imageSize.Height;
        if (!double.IsFinite(width) || width <= 0d ||
            !double.IsFinite(height) || height <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(imageSize));
        }

        // The base scale shrinks the image to fit within 1280×900 and never enlarges it; a
        // 1920×1080 image gets min(0.667, 0.833, 1) = 0.667 and becomes 1280×720.
        var scale = Math.Min(Math.Min(1280d / width, 900d / height), 1d);
        if (ensureMinimumCanvasSize)
        {
            if (!double.IsFinite(canvasSize.Width) || canvasSize.Width <= 0d ||
                !double.IsFinite(canvasSize.Height) || canvasSize.Height <= 0d)
            {
                throw new ArgumentOutOfRangeException(nameof(canvasSize));
            }

            // coverScale fits the whole image inside the canvas, and the result is kept between
            // 20% of that fit and the fit itself. On 1920×1080, a 100×100 image has coverScale
            // 10.8, so scale becomes max(1, 2.16) = 2.16 and the element is 216×216. A 4000×3000
            // image on a 1000×500 canvas drops from 0.3 to 0.1667, giving about 667×500.
            var coverScale = Math.Min(canvasSize.Width / width, canvasSize.Height / height);
            scale = Math.Min(coverScale, Math.Max(scale, coverScale * 0.20));
        }
        var fittedWidth = width * scale;
        var fittedHeight = height * scale;
        // The top-left is the centre minus half the fitted size, so the rectangle can extend past
        // the canvas when the centre lies near an edge.
        return new Rect2D(
            center.X - fittedWidth / 2d,
            center.Y - fittedHeight / 2d,
            fittedWidth,
            fittedHeight);
    }
}
