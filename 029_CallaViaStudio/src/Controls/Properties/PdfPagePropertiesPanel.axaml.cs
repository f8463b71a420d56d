/*
 * Shows the page number and source file of the selected image or PDF page element, and lets the
 * user place it in the left half, right half or full width of the canvas. When the sync toggle is
 * on, it copies Stretch, Opacity and moves to the other members of the element's page group
 * through PdfPageSynchronizationService. Attaching to the visual tree calls RebindContext. That
 * reads the DataContext as ImageProperties and the selected element from the ancestor
 * ElementPropertiesPanel's view model, subscribes to both, resolves the canvas size, and then
 * refreshes the labels, the group section and the position buttons. Detaching drops every
 * subscription. When an active document exists, a placement click runs through the undo manager.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Controls.Animation;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Helpers;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Project;
using DomainRect2D = CallaVia.Studio.Domain.Rect2D;
using DomainSceneElement = CallaVia.Studio.Domain.Elements.SceneElement;

namespace CallaVia.Studio.Controls.Properties;

public partial class PdfPagePropertiesPanel : UserControl
{
    /// <summary>
    /// One service instance serves all handlers, both for group membership queries and for copying
    /// properties or moves to group members.
    /// </summary>
    private readonly PdfPageSynchronizationService _syncService = new();
    private ImageProperties? _currentProps;
    private DomainSceneElement? _currentElement;

    /// <summary>
    /// Holds the placement last derived from the element's bounds or chosen by a click.
    /// </summary>
    private PdfPagePosition _currentPosition;
    /// <summary>
    /// Fallback canvas size. ResolveCanvasSize overwrites it and keeps its last result across
    /// rebinds, so it can carry over from an earlier element.
    /// </summary>
    private double _canvasWidth = 1920;
    private double _canvasHeight = 1080;
    private bool _isAttached;
    /// <summary>
    /// Makes the sync toggle switch on automatically only the first time a grouped element appears
    /// in this panel instance, so a later manual choice survives rebinds.
    /// </summary>
    private bool _syncPreferenceInitialized;

    #region Computed properties

    /// <summary>
    /// False when the toggle is missing, unchecked or indeterminate.
    /// </summary>
    private bool SyncEnabled => SyncCheckBox?.IsChecked == true;

    #endregion

    public PdfPagePropertiesPanel()
    {
        InitializeComponent();

        if (this.FindControl<ComboBox>("StretchCombo") is { } stretchCombo)
        {
            // The stretch options are supplied in code rather than in markup.
            stretchCombo.ItemsSource = DomainConverters.StretchOptions;
        }

        // Model subscriptions are made only while the panel is attached, so these handlers gate on
        // _isAttached.
        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    /// <summary>
    /// True while undo or redo runs a command; the sync handlers then skip copying, so replayed
    /// changes are not pushed to the group a second time.
    /// </summary>
    private bool IsUndoRedoExecuting =>
        GetProjectViewModel()?.ActiveDocument?.UndoServices.Manager.IsExecuting == true;

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // While detached, a DataContext change only drops old subscriptions; rebinding waits for
        // the next attach.
        if (_isAttached)
        {
            RebindContext();
        }
        else
        {
            UnsubscribeCurrentContext();
        }
    }

    private void OnAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        _isAttached = true;
        // LocalizationManager.Instance is a singleton, so the handler is removed on detach to keep
        // the event from holding this panel.
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
        RebindContext();
    }

    private void OnDetachedFromVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        _isAttached = false;
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        UnsubscribeCurrentContext();
    }

    private void OnCultureChanged()
    {
        // Culture changes may be raised off the UI thread; the call is re-posted there before any
        // label is touched.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(OnCultureChanged);
            return;
        }

        if (_isAttached)
        {
            UpdatePageInfo();
        }
    }

    private void RebindContext()
    {
        // Unsubscribing first keeps repeated rebinds from stacking duplicate handlers on the same
        // objects.
        UnsubscribeCurrentContext();
        _currentProps = DataContext as ImageProperties;
        // The element comes from the ancestor panel's view model, not from DataContext, and is
        // null when no ElementPropertiesPanel ancestor exists.
        _currentElement = GetSceneElement();
        if (_currentProps is not null)
        {
            _currentProps.PropertyChanged += OnPropsPropertyChanged;
        }
        if (_currentElement is not null)
        {
            _currentElement.PropertyChanged += OnElementPropertyChanged;
        }
        // The canvas size must be resolved after _currentElement is set and before
        // UpdatePositionButtons, which classifies bounds against _canvasWidth.
        ResolveCanvasSize();
        UpdatePageInfo();
        UpdateGroupSection();
        UpdatePositionButtons();
    }

    private void UnsubscribeCurrentContext()
    {
        if (_currentProps is not null)
        {
            _currentProps.PropertyChanged -= OnPropsPropertyChanged;
        }
        if (_currentElement is not null)
        {
            _currentElement.PropertyChanged -= OnElementPropertyChanged;
        }
        _currentProps = null;
        _currentElement = null;
    }

    private SceneElement? GetSceneElement()
    {
        var elementPanel = this.FindAncestorOfType<ElementPropertiesPanel>();
        if (elementPanel?.DataContext is ElementPropertiesViewModel vm)
        {
            return vm.SelectedElement;
        }
        return null;
    }

    /// <summary>
    /// Uses the project scene that contains the current element and falls back to the view model's
    /// current scene when no scene contains it or no element is set.
    /// </summary>
    private (CallaVia.Studio.Domain.Project.Project? project, Scene? scene) GetProjectContext()
    {
        var elementPanel = this.FindAncestorOfType<ElementPropertiesPanel>();
        if (elementPanel?.DataContext is ElementPropertiesViewModel vm && vm.Project is { } pvm)
        {
            var project = pvm.Project;
            var scene = _currentElement is not null
                ? project.Scenes.FirstOrDefault(candidate => candidate.Elements.Contains(_currentElement))
                    ?? pvm.CurrentScene
                : pvm.CurrentScene;
            return (project, scene);
        }
        return (null, null);
    }

    private ProjectViewModel? GetProjectViewModel()
    {
        var elementPanel = this.FindAncestorOfType<ElementPropertiesPanel>();
        return (elementPanel?.DataContext as ElementPropertiesViewModel)?.Project;
    }

    /// <summary>
    /// Priority is the scene's metadata size when both dimensions are positive. Otherwise the size
    /// is guessed from the element's bounds; if no rule matches, the previous values stay.
    /// </summary>
    private void ResolveCanvasSize()
    {
        var (_, ctxScene) = GetProjectContext();
        if (ctxScene is not null && ctxScene.Metadata.Size.Width > 0 && ctxScene.Metadata.Size.Height > 0)
        {
            _canvasWidth = ctxScene.Metadata.Size.Width;
            _canvasHeight = ctxScene.Metadata.Size.Height;
            return;
        }

        if (_currentElement is null)
        {
            return;
        }

        var bounds = _currentElement.Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        var aspect = bounds.Width / bounds.Height;
        // An element at the origin with an aspect within 0.02 of 16:9 (about 1.778) is taken as
        // full canvas, e.g. bounds 1280x720 at (0,0) give a 1280x720 canvas.
        if (Math.Abs(bounds.X) <= 0.01 && Math.Abs(bounds.Y) <= 0.01 && Math.Abs(aspect - 16.0 / 9.0) <= 0.02)
        {
            _canvasWidth = bounds.Width;
            _canvasHeight = bounds.Height;
            return;
        }

        // An element right of the origin on the top edge is treated as the right half: bounds
        // (960,0,960,1080) give width 960+960=1920 and height 1080.
        if (bounds.X > 0 && Math.Abs(bounds.Y) <= 0.01)
        {
            _canvasWidth = bounds.X + bounds.Width;
            _canvasHeight = bounds.Height;
        }
    }

    private void UpdatePageInfo()
    {
        if (this.FindControl<Label>("PageInfoText") is { } pageInfo)
        {
            if (_currentProps is null)
            {
                pageInfo.Content = string.Empty;
            }
            else
            {
                // If the localized format lacks a {0} placeholder, the "PageInfo" text plus " {0}"
                // is used instead, so the page number is never dropped by string.Format.
                var format = LocalizationManager.Instance.Get("PdfPageNumberFormat");
                if (!format.Contains("{0}", StringComparison.Ordinal))
                {
                    format = LocalizationManager.Instance.Get("PageInfo") + " {0}";
                }
                pageInfo.Content = string.Format(format, _currentProps.PageNumber);
            }
        }

        if (this.FindControl<Label>("SourcePdfText") is { } sourceText)
        {
            // SourceDocumentPath wins; SourcePdfPath is used only when the former is null or
            // empty, and just the file name is shown.
            var sourcePath = string.IsNullOrEmpty(_currentProps?.SourceDocumentPath)
                ? _currentProps?.SourcePdfPath
                : _currentProps?.SourceDocumentPath;
            var fileName = string.IsNullOrEmpty(sourcePath) ? string.Empty : Path.GetFileName(sourcePath);
            var format = LocalizationManager.Instance.Get("PdfSourceFileFormat");
            if (!format.Contains("{0}", StringComparison.Ordinal))
            {
                // Without a placeholder in the localized format, the bare file name is shown.
                format = "{0}";
            }
            sourceText.Content = string.IsNullOrEmpty(fileName) ? string.Empty : string.Format(format, fileName);
        }
    }

    private void OnResetFrameClick(object? sender, RoutedEventArgs e)
    {
        _currentProps?.ResetFrameView();
    }

    #region #Element Grouping

    private void UpdateGroupSection()
    {
        var groupSection = this.FindControl<Control>("GroupSection");
        bool isPartOfGroup;
        if (_currentElement is null)
        {
            // Without an element, membership comes from the properties: PdfPageProperties needs a
            // non-empty PdfGroupId, while other ImageProperties need PageNumber above zero and a
            // non-null, non-empty DocumentGroupId.
            isPartOfGroup = _currentProps is PdfPageProperties
                ? !string.IsNullOrEmpty(_currentProps.PdfGroupId)
                : _currentProps is ImageProperties { PageNumber: > 0, DocumentGroupId.Length: > 0 };
        }
        else
        {
            isPartOfGroup = _syncService.IsPartOfPdfGroup(_currentElement);
        }
        if (groupSection != null)
        {
            groupSection.IsVisible = isPartOfGroup;
        }

        var syncCheckBox = this.FindControl<ToggleSwitch>("SyncCheckBox");
        // The toggle is forced on only once, when a grouped element is first shown.
        if (syncCheckBox != null && isPartOfGroup && !_syncPreferenceInitialized)
        {
            syncCheckBox.IsChecked = true;
            _syncPreferenceInitialized = true;
        }
    }

    private void OnUngroupClick(object? sender, RoutedEventArgs e)
    {
        if (_currentProps is null)
        {
            return;
        }
        // PDF elements and PdfPageProperties are grouped by PdfGroupId; other images by
        // DocumentGroupId, so only the matching id is cleared.
        if (_currentElement?.Type == CallaVia.Studio.Domain.Elements.ElementType.Pdf
            || _currentProps is PdfPageProperties)
        {
            _currentProps.PdfGroupId = string.Empty;
        }
        else
        {
            _currentProps.DocumentGroupId = string.Empty;
        }
        // Refreshes the section right away so it hides once the group id is cleared.
        UpdateGroupSection();
    }

    #endregion

    #region #Property Sync

    private void OnPropsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so every branch below treats
        // it as a match.
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName == nameof(ImageProperties.PageNumber)
            || e.PropertyName == nameof(ImageProperties.SourcePdfPath)
            || e.PropertyName == nameof(ImageProperties.SourceDocumentPath))
        {
            UpdatePageInfo();
        }
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName == nameof(ImageProperties.PdfGroupId)
            || e.PropertyName == nameof(ImageProperties.DocumentGroupId)
            || e.PropertyName == nameof(ImageProperties.PageNumber))
        {
            UpdateGroupSection();
        }
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName == nameof(ImageProperties.Stretch))
        {
            // The group's elements are added to the pending undo change before Stretch is copied,
            // so one undo step can restore the whole group.
            if (SyncEnabled && !IsUndoRedoExecuting && _currentElement is not null)
            {
                var (project, scene) = GetProjectContext();
                if (project is not null && scene is not null)
                {
                    var groupElements = _syncService.GetGroupElements(_currentElement, project);
                    GetProjectViewModel()?.ActiveDocument?.UndoServices.Recorder.IncludeElementsInPendingChange(_currentElement, groupElements);
                    _syncService.SynchronizePropertyInGroup(_currentElement, project, scene, nameof(ImageProperties.Stretch));
                }
            }
        }
    }

    private void OnElementPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(DomainSceneElement.Opacity))
        {
            // Opacity is not copied while AnimationPropertyAuthoring reports the element as being
            // authored, nor during undo or redo.
            if (SyncEnabled && !IsUndoRedoExecuting && _currentElement is not null && !AnimationPropertyAuthoring.IsAuthoringElement(_currentElement))
            {
                var (project, scene) = GetProjectContext();
                if (project is not null && scene is not null)
                {
                    var groupElements = _syncService.GetGroupElements(_currentElement, project);
                    GetProjectViewModel()?.ActiveDocument?.UndoServices.Recorder.IncludeElementsInPendingChange(_currentElement, groupElements);
                    _syncService.SynchronizePropertyInGroup(_currentElement, project, scene, nameof(DomainSceneElement.Opacity));
                }
            }
        }

        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(DomainSceneElement.Bounds))
        {
            if (_currentElement is not null)
            {
                // The position highlight follows every bounds change, whether or not sync is on.
                UpdatePositionButtons();

                if (SyncEnabled && !IsUndoRedoExecuting)
                {
                    var (project, scene) = GetProjectContext();
                    if (project is not null && scene is not null)
                    {
                        // Only the current element is passed as moved; the service decides how its
                        // group follows.
                        _syncService.SynchronizeMoveInGroup(
                            new[] { _currentElement },
                            project, scene);
                    }
                }
            }
        }
    }

    #endregion

    #region Position Handling

    private void OnPositionClick(object? sender, RoutedEventArgs e)
    {
        // The click needs a current element and a Button sender; anything else is ignored.
        if (_currentElement is not { } element
            || sender is not Button btn)
        {
            return;
        }

        // The Tag holds an enum name such as "Left"; a null or unknown tag makes TryParse fail and
        // the click does nothing.
        var tag = (btn.Tag as string)!;
        if (Enum.TryParse<PdfPagePosition>(tag, out var position))
        {
            _currentPosition = position;
            var newBounds = CalculateBoundsForPosition(position);
            var newDomainBounds = new DomainRect2D(newBounds.X, newBounds.Y, newBounds.Width, newBounds.Height);

            var activeDocument = GetProjectViewModel()?.ActiveDocument;
            if (activeDocument is not null)
            {
                // Pending recorded changes are flushed before the command runs, so earlier edits
                // are not merged into this placement step.
                activeDocument.UndoServices.Recorder.Flush();
                // With sync off or no project, only this element moves; with sync on, every group
                // member receives the same bounds.
                IReadOnlyList<DomainSceneElement> syncedElements = [element];
                var syncProject = GetProjectContext().project;
                if (SyncEnabled && syncProject is not null)
                {
                    syncedElements = _syncService.GetGroupElements(element, syncProject);
                }
                activeDocument.UndoServices.Manager.ExecuteCommand(
                    new PdfGroupBoundsCommand(syncedElements, newDomainBounds, activeDocument.UndoServices.Recorder, syncProject));
            }
            else
            {
                // Without an active document, the bounds are set directly and no undo step is
                // recorded.
                element.Bounds = newDomainBounds;
            }
            UpdatePositionButtons();
        }
    }

    private void UpdatePositionButtons()
    {
        if (_currentElement is null)
        {
            return;
        }

        // The highlight is derived from the actual bounds, not from the last click.
        _currentPosition = DeterminePosition(_currentElement.Bounds, _canvasWidth);
        var currentPosStr = _currentPosition.ToString();
        var btnLeft = this.FindControl<Button>("BtnPositionLeft");
        var btnCenter = this.FindControl<Button>("BtnPositionCenter");
        var btnRight = this.FindControl<Button>("BtnPositionRight");
        SetPositionButtonSelected(btnLeft, currentPosStr == nameof(PdfPagePosition.Left));
        SetPositionButtonSelected(btnCenter, currentPosStr == nameof(PdfPagePosition.Center));
        SetPositionButtonSelected(btnRight, currentPosStr == nameof(PdfPagePosition.Right));
    }

    private static void SetPositionButtonSelected(Button? btn, bool selected)
    {
        if (btn is null)
        {
            return;
        }

        // Removing before adding keeps at most one "selected" class on the button.
        _ = btn.Classes.Remove("selected");
        if (selected)
        {
            btn.Classes.Add("selected");
        }
    }

    private static PdfPagePosition DeterminePosition(DomainRect2D bounds, double slideWidth)
    {
        // Tolerance is 2% of the width and never less than 1. For width 1920 it is 38.4, so bounds
        // (960,0,960,1080) are half width at X≈960 and give Right.
        var tolerance = Math.Max(1, slideWidth * 0.02);

        var isFullWidth = Math.Abs(bounds.X) < tolerance &&
                          Math.Abs(bounds.Width - slideWidth) < tolerance;
        var isHalfSlide = Math.Abs(bounds.Width - (slideWidth / 2)) < tolerance;

        if (isFullWidth)
        {
            return PdfPagePosition.Center;
        }

        if (isHalfSlide)
        {
            if (Math.Abs(bounds.X) < tolerance)
            {
                return PdfPagePosition.Left;
            }

            if (Math.Abs(bounds.X - (slideWidth / 2)) < tolerance)
            {
                return PdfPagePosition.Right;
            }
        }

        // Bounds that match no full-width or half-slide layout are reported as Center.
        return PdfPagePosition.Center;
    }

    private Avalonia.Rect CalculateBoundsForPosition(PdfPagePosition position)
    {
        // Every placement spans the full canvas height. On a 1920x1080 canvas, Left gives
        // (0,0,960,1080), Right gives (960,0,960,1080), and Center or any other value gives the
        // full canvas.
        return position switch
        {
            PdfPagePosition.Center => new Avalonia.Rect(0, 0, _canvasWidth, _canvasHeight),
            PdfPagePosition.Left => new Avalonia.Rect(0, 0, _canvasWidth / 2, _canvasHeight),
            PdfPagePosition.Right => new Avalonia.Rect(_canvasWidth / 2, 0, _canvasWidth / 2, _canvasHeight),
            _ => new Avalonia.Rect(0, 0, _canvasWidth, _canvasHeight)
        };
    }

    #endregion
}
