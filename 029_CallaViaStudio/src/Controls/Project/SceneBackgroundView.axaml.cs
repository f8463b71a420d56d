/*
 * Paints the current scene's background into the Border named BackgroundContainer, for whichever
 * Project is set as DataContext. The code subscribes to change events on three things: the
 * project, its current scene, and that scene's metadata. It re-subscribes whenever the project,
 * the current scene or the scene's Metadata object is replaced, and each relevant change ends in
 * UpdateBackground. A background color takes precedence over a background resource. Only an image
 * resource that exists on disk produces an image brush; every other case gives a transparent
 * brush.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.IO;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Controls.Project;

public partial class SceneBackgroundView : UserControl
{
    /// <summary>
    /// Stays null until the control is attached to the visual tree, and UpdateBackground does
    /// nothing while it is null.
    /// </summary>
    private Border? _backgroundContainer;
    private Domain.Project.Project? _project;
    private Scene? _scene;
    /// <summary>
    /// _scene and _metadata remember exactly which objects carry our handlers, so they can be
    /// detached before switching to new ones.
    /// </summary>
    private SceneMetadata? _metadata;

    public SceneBackgroundView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        _backgroundContainer = this.FindControl<Border>("BackgroundContainer");
        // Repaints on attach because a DataContext set earlier found no container and returned
        // without painting.
        UpdateBackground();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaches from the previous project so it no longer drives this view after DataContext
        // changes.
        if (_project != null)
        {
            _project.PropertyChanged -= OnProjectPropertyChanged;
            _project.SceneNavigated -= OnSceneNavigated;
        }

        _project = DataContext as Domain.Project.Project;

        if (_project != null)
        {
            _project.PropertyChanged += OnProjectPropertyChanged;
            _project.SceneNavigated += OnSceneNavigated;
        }

        SubscribeCurrentScene();
        UpdateBackground();
    }

    private void OnProjectPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(Domain.Project.Project.CurrentScene) or nameof(Domain.Project.Project.BackgroundOpacity))
        {
            if (e.PropertyName == nameof(Domain.Project.Project.CurrentScene))
            {
                SubscribeCurrentScene();
            }

            UpdateBackground();
        }
    }

    private void OnSceneNavigated(object? sender, SceneNavigationEvent e)
    {
        SubscribeCurrentScene();
        UpdateBackground();
    }

    private void SubscribeCurrentScene()
    {
        // Detaching before reading the new scene keeps each object subscribed at most once, even
        // when the current scene has not changed.
        if (_metadata != null)
        {
            _metadata.PropertyChanged -= OnSceneMetadataPropertyChanged;
        }

        if (_scene != null)
        {
            _scene.PropertyChanged -= OnScenePropertyChanged;
        }

        _scene = _project?.CurrentScene;
        _metadata = _scene?.Metadata;

        if (_scene != null)
        {
            _scene.PropertyChanged += OnScenePropertyChanged;
        }

        if (_metadata != null)
        {
            _metadata.PropertyChanged += OnSceneMetadataPropertyChanged;
        }
    }

    private void OnScenePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only replacing the Metadata object matters here: the metadata subscription must move to
        // the new object and the background be recomputed.
        if (e.PropertyName != nameof(Scene.Metadata))
        {
            return;
        }

        SubscribeCurrentScene();
        UpdateBackground();
    }

    private void OnSceneMetadataPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SceneMetadata.BackgroundColor) or nameof(SceneMetadata.BackgroundResource))
        {
            UpdateBackground();
        }
    }

    private void UpdateBackground()
    {
        // Returns early if the control is not yet attached or no Project is bound;
        // OnAttachedToVisualTree and OnDataContextChanged each call this again.
        if (_backgroundContainer == null || _project == null)
        {
            return;
        }

        Scene? scene = _project.CurrentScene;
        if (scene == null)
        {
            _backgroundContainer.Background = new SolidColorBrush(Colors.Transparent);
            return;
        }

        ColorRgba? backgroundColor = scene.Metadata.BackgroundColor;
        // The color wins when both are set, so a scene with a color and an image resource shows
        // only the solid color at the project's BackgroundOpacity.
        if (backgroundColor != null)
        {
            ColorRgba color = backgroundColor.Value;
            _backgroundContainer.Background = new SolidColorBrush(
                Avalonia.Media.Color.FromArgb(color.A, color.R, color.G, color.B),
                _project.BackgroundOpacity);
            return;
        }

        ResourceReference? backgroundResource = scene.Metadata.BackgroundResource;
        _backgroundContainer.Background = CreateBackgroundBrush(backgroundResource);
    }

    private IBrush CreateBackgroundBrush(ResourceReference? backgroundResource)
    {
        if (backgroundResource == null || backgroundResource.IsEmpty)
        {
            return new SolidColorBrush(Colors.Transparent);
        }

        // Resolves the resource against the project's ResourceBasePath, using an empty base when
        // no project is bound.
        string absolutePath = backgroundResource.GetAbsolutePath(_project?.ResourceBasePath ?? string.Empty);
        if (backgroundResource.Type == ResourceType.Image)
        {
            return CreateImageBrush(absolutePath, backgroundResource);
        }

        return new SolidColorBrush(Colors.Transparent);
    }

    private IBrush CreateImageBrush(string imagePath, ResourceReference backgroundResource)
    {
        // A missing file gives a transparent background instead of letting the Bitmap constructor
        // throw.
        if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
        {
            return new SolidColorBrush(Colors.Transparent);
        }

        try
        {
            var brush = new ImageBrush(new Bitmap(imagePath))
            {
                Stretch = Stretch.Uniform,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center,
                Opacity = _project?.BackgroundOpacity ?? 1d
            };
            // Only horizontal alignment can be overridden, matched case-insensitively through
            // ToString: "Left" gives Left, "RIGHT" gives Right, and anything else, null included,
            // gives Center.
            if (backgroundResource.Metadata != null &&
                backgroundResource.Metadata.TryGetValue("alignX", out object? alignX))
            {
                brush.AlignmentX = alignX?.ToString()?.ToLowerInvariant() switch
                {
                    "left" => AlignmentX.Left,
                    "right" => AlignmentX.Right,
                    _ => AlignmentX.Center
                };
            }

            return brush;
        }
        catch
        {
            return new SolidColorBrush(Colors.Transparent);
        }
    }
}
