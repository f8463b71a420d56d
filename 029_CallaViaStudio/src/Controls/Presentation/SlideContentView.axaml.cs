/*
 * Shows one Slide, taken from DataContext, on an InkCanvas and keeps the slide and the canvas in
 * step. Once the control is loaded, the canvas is found, the tool and drawing settings are
 * applied, an OperationTracker is attached, and the slide's elements are loaded into the canvas.
 * When the DataContext changes, the old slide is saved, media is paused and the new slide is
 * loaded. Added, removed and cleared elements record an undo command and are written to the slide
 * at once, while other edits are written later at background priority. The flags
 * _suppressAutoSync, _suppressUndoRedo and _loadIncomplete decide when canvas events and saves are
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Interfaces;
using CallaVia.Studio.Domain.Presentation;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Interfaces;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;
using CanvasElementChangeEventArgs = CallaVia.Studio.Interfaces.CanvasElementChangeEventArgs;
using CanvasChangeType = CallaVia.Studio.Interfaces.CanvasChangeType;

namespace CallaVia.Studio.Controls.Presentation
{
    /// <summary>
    /// 幻灯片内容视图，用于在 TabControl 中显示 SlideData
    /// 显示 Slide 中的 InkCanvas 内容
    /// </summary>
    public partial class SlideContentView : UserControl
    {
        /// <summary>
        /// Resolved from the XAML by name in OnLoaded. Until then, each method that touches the
        /// canvas returns early, and the property-change handlers skip their canvas updates.
        /// </summary>
        private InkCanvas? _inkCanvas;
        /// <summary>
        /// The slide that the canvas currently mirrors, and the target of every save and sync. It
        /// is replaced only in OnDataContextChanged, and it must be swapped only after the old
        /// slide has been saved.
        /// </summary>
        private Slide? _currentSlide;
        /// <summary>
        /// While true, canvas change events are ignored, and both the save on a DataContext switch
        /// and any queued delayed sync are skipped. It is set around loading and around undo/redo
        /// so that rebuilding the canvas is not written back into the slide.
        /// </summary>
        private bool _suppressAutoSync;
        /// <summary>
        /// While true, OnCanvasElementsChanged returns at once, so no undo command or sync follows.
        /// It is raised during undo/redo, while a command is being registered, and while
        /// AddElements inserts a batch.
        /// </summary>
        private bool _suppressUndoRedo;
        /// <summary>
        /// Reset to false at the start of every load and set only when loading throws. All three
        /// save paths check it, so a partly filled canvas never overwrites the slide's full element
        /// list.
        /// </summary>
        private bool _loadIncomplete; // 上次加载未完成时不回写幻灯片
        /// <summary>
        /// Guards loading, switching and saving. Monitor locks are reentrant, so
        /// OnDataContextChanged can hold this lock while calling LoadSlideElements and
        /// SaveCurrentSlideElements, which take it again.
        /// </summary>
        private readonly object _syncLock = new object();
        /// <summary>
        /// Exists only while both the canvas and an UndoRedoManager are present. It is created in
        /// OnLoaded or when the manager changes, and disposed on a manager change and on unload.
        /// </summary>
        private OperationTracker? _operationTracker; // 操作跟踪器

        /// <summary>
        /// 当前工具依赖属性
        /// </summary>
        public static readonly StyledProperty<InkTool> CurrentToolProperty =
            AvaloniaProperty.Register<SlideContentView, InkTool>(nameof(CurrentTool));

        /// <summary>
        /// UndoRedo 管理器依赖属性
        /// </summary>
        public static readonly StyledProperty<UndoRedoManager?> UndoRedoManagerProperty =
            AvaloniaProperty.Register<SlideContentView, UndoRedoManager?>(nameof(UndoRedoManager));

        /// <summary>
        /// 绘图设置依赖属性
        /// </summary>
        public static readonly StyledProperty<DrawingSettingsViewModel?> DrawingSettingsProperty =
            AvaloniaProperty.Register<SlideContentView, DrawingSettingsViewModel?>(nameof(DrawingSettings));

        /// <summary>
        /// 是否隐藏背景图（放映时使用，使背景图由全局窗口统一显示）
        /// </summary>
        public static readonly StyledProperty<bool> HideBackgroundProperty =
            AvaloniaProperty.Register<SlideContentView, bool>(nameof(HideBackground), defaultValue: false);

        /// <summary>
        /// 当前选中元素变化事件
        /// </summary>
        public event EventHandler<IEnumerable<ISlideElement>>? SelectionChanged;

        /// <summary>
        /// 工具变更事件
        /// </summary>
        public event EventHandler<InkTool>? ToolChanged;

        /// <summary>
        /// 当前工具
        /// </summary>
        public InkTool CurrentTool
        {
            get => GetValue(CurrentToolProperty);
            set => SetValue(CurrentToolProperty, value);
        }

        /// <summary>
        /// UndoRedo 管理器
        /// </summary>
        public UndoRedoManager? UndoRedoManager
        {
            get => GetValue(UndoRedoManagerProperty);
            set => SetValue(UndoRedoManagerProperty, value);
        }

        /// <summary>
        /// 绘图设置
        /// </summary>
        public DrawingSettingsViewModel? DrawingSettings
        {
            get => GetValue(DrawingSettingsProperty);
            set => SetValue(DrawingSettingsProperty, value);
        }

        /// <summary>
        /// 是否隐藏背景图
        /// </summary>
        public bool HideBackground
        {
            get => GetValue(HideBackgroundProperty);
            set => SetValue(HideBackgroundProperty, value);
        }

        /// <summary>
        /// 当前显示的幻灯片
        /// </summary>
        public Slide? CurrentSlide => _currentSlide;

        /// <summary>
        /// 获取当前元素数量
        /// </summary>
        public int ElementCount => _inkCanvas?.GetElements().Count ?? 0;

        // 保存 Presentation 引用
        private Domain.Presentation.Presentation? _presentation;

        /// <summary>
        /// 关联的 Presentation（用于缩略图导航等）
        /// </summary>
        public Domain.Presentation.Presentation? Presentation
        {
            get => _presentation;
            set
            {
                // Moving the handler from the old presentation to the new one stops opacity
                // changes on a detached presentation from reaching this view.
                if (_presentation != null)
                {
                    _presentation.PropertyChanged -= OnPresentationPropertyChanged;
                }

                _presentation = value;

                if (_presentation != null)
                {
                    _presentation.PropertyChanged += OnPresentationPropertyChanged;
                }

                // The background brush depends on the presentation's resource base path and
                // opacity, so it is rebuilt on every assignment. Elements pick up the new base
                // path only at the next LoadSlideElements.
                UpdateBackground();
            }
        }

        /// <summary>
        /// The canvas does not exist until Loaded, so all wiring to it is deferred to OnLoaded.
        /// </summary>
        public SlideContentView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            DataContextChanged += OnDataContextChanged;
            
        }

        /// <summary>
        /// Class handlers run for every instance on each change of these styled properties, whether
        /// the value is set locally, by binding or by style.
        /// </summary>
        static SlideContentView()
        {
            // 监听依赖属性变化
            CurrentToolProperty.Changed.AddClassHandler<SlideContentView>(OnCurrentToolChanged);
            UndoRedoManagerProperty.Changed.AddClassHandler<SlideContentView>(OnUndoRedoManagerChanged);
            DrawingSettingsProperty.Changed.AddClassHandler<SlideContentView>(OnDrawingSettingsChanged);
            HideBackgroundProperty.Changed.AddClassHandler<SlideContentView>(OnHideBackgroundChanged);
        }

        /// <summary>
        /// Does nothing before the canvas is loaded; OnLoaded copies CurrentTool to the canvas at
        /// that point.
        /// </summary>
        private static void OnCurrentToolChanged(SlideContentView sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (sender._inkCanvas != null && e.NewValue is InkTool tool)
            {
                sender._inkCanvas.CurrentTool = tool;
                
                //在选区面板工具下，强制应用全局样式
                if (tool == InkTool.Selection && 
                    sender._inkCanvas.UseExternalSettings && 
                    sender.DrawingSettings != null)
                {
                    // Switching to Selection while external settings are active re-pushes the
                    // shared brush and thickness, so a selection edit uses the global stroke style
                    // rather than whatever the canvas held.
                    sender._inkCanvas.StrokeBrush = sender.DrawingSettings.StrokeBrush;
                    sender._inkCanvas.StrokeThickness = sender.DrawingSettings.StrokeThickness;
                }
            }
        }

        /// <summary>
        /// Replaces the tracker bound to the old manager. If the canvas is not loaded yet, no
        /// tracker is made here and OnLoaded builds one from the current manager. Setting the
        /// manager to null leaves no tracker at all.
        /// </summary>
        private static void OnUndoRedoManagerChanged(SlideContentView sender, AvaloniaPropertyChangedEventArgs e)
        {
            // 清理旧的 OperationTracker
            sender._operationTracker?.Dispose();
            sender._operationTracker = null;
            
            // 只有在 InkCanvas 已经加载时才创建 OperationTracker
            if (sender._inkCanvas != null)
            {
                var newManager = e.NewValue as UndoRedoManager;
                if (newManager != null)
                {
                    sender._operationTracker = new OperationTracker(sender._inkCanvas, newManager);
                }
            }
        }

        /// <summary>
        /// Before load this returns without subscribing, and OnLoaded subscribes to whatever
        /// DrawingSettings holds at that time. After load, the handler moves from the old view
        /// model to the new one, and clearing the property turns external settings off on the
        /// canvas.
        /// </summary>
        private static void OnDrawingSettingsChanged(SlideContentView sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (sender._inkCanvas == null)
                return;

            // 断开旧的
            if (e.OldValue is DrawingSettingsViewModel oldSettings)
            {
                oldSettings.PropertyChanged -= sender.OnDrawingSettingsPropertyChanged;
            }

            // 连接新的并应用
            if (e.NewValue is DrawingSettingsViewModel newSettings)
            {
                newSettings.PropertyChanged += sender.OnDrawingSettingsPropertyChanged;
                sender._inkCanvas.UseExternalSettings = true;
                sender.ApplyDrawingSettingsToCanvas();
            }
            else
            {
                sender._inkCanvas.UseExternalSettings = false;
            }
        }

        /// <summary>
        /// 响应外部绘图设置属性变化，同步到 InkCanvas
        /// </summary>
        private void OnDrawingSettingsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Forwards a single changed field instead of reapplying every setting. Only the four
            // properties listed are handled, and any other property name is ignored.
            if (_inkCanvas == null || DrawingSettings == null)
                return;

            switch (e.PropertyName)
            {
                case nameof(DrawingSettings.CurrentTool):
                    _inkCanvas.CurrentTool = DrawingSettings.CurrentTool;
                    break;
                case nameof(DrawingSettings.StrokeBrush):
                    _inkCanvas.StrokeBrush = DrawingSettings.StrokeBrush;
                    break;
                case nameof(DrawingSettings.StrokeThickness):
                    _inkCanvas.StrokeThickness = DrawingSettings.StrokeThickness;
                    break;
                case nameof(DrawingSettings.EnableSmoothDrawing):
                    _inkCanvas.EnableSmoothDrawing = DrawingSettings.EnableSmoothDrawing;
                    break;
            }
        }

        /// <summary>
        /// 将 DrawingSettings 当前值应用到 InkCanvas
        /// </summary>
        private void ApplyDrawingSettingsToCanvas()
        {
            // Pushes all four settings at once and is used when settings are first connected.
            // Later single-field changes go through OnDrawingSettingsPropertyChanged.
            if (_inkCanvas == null || DrawingSettings == null)
                return;

            _inkCanvas.UseExternalSettings = true;
            _inkCanvas.CurrentTool = DrawingSettings.CurrentTool;
            _inkCanvas.StrokeBrush = DrawingSettings.StrokeBrush;
            _inkCanvas.StrokeThickness = DrawingSettings.StrokeThickness;
            _inkCanvas.EnableSmoothDrawing = DrawingSettings.EnableSmoothDrawing;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // The lookup name must match the InkCanvas name in the XAML. If no canvas is found, no
            // canvas handlers are attached and LoadSlideElements returns early.
            _inkCanvas = this.FindControl<InkCanvas>("InkCanvas");
            if (_inkCanvas != null)
            {
                _inkCanvas.ElementsChanged += OnCanvasElementsChanged;
                _inkCanvas.SelectionChanged += OnInkCanvasSelectionChanged;
                _inkCanvas.PropertyChanged += OnInkCanvasPropertyChanged;
                
                // 设置初始工具
                _inkCanvas.CurrentTool = CurrentTool;
                
                // 如果已有外部绘图设置，立即应用并开启同步
                if (DrawingSettings != null)
                {
                    _inkCanvas.UseExternalSettings = true;
                    ApplyDrawingSettingsToCanvas();
                    // Removing before adding keeps exactly one subscription if Loaded fires again
                    // after an earlier unload or if the handler is already attached.
                    DrawingSettings.PropertyChanged -= OnDrawingSettingsPropertyChanged;
                    DrawingSettings.PropertyChanged += OnDrawingSettingsPropertyChanged;
                }
                
                // 创建OperationTracker
                if (UndoRedoManager != null)
                {
                    _operationTracker = new OperationTracker(_inkCanvas, UndoRedoManager);
                }
            }

            if (_presentation != null)
            {
                // Uses the same remove-then-add pattern, since the Presentation setter may already
                // have subscribed.
                _presentation.PropertyChanged -= OnPresentationPropertyChanged;
                _presentation.PropertyChanged += OnPresentationPropertyChanged;
            }

            // Runs after the tool and settings are applied, so LoadSlideElements configures
            // element interaction for the canvas's current tool.
            LoadSlideElements();

            // 订阅 Slide 属性变化（用于响应 Metadata 变化）
            if (DataContext is Slide slide)
            {
                slide.PropertyChanged += OnSlidePropertyChanged;
            }
        }

        /// <summary>
        /// Order matters here. Elements are saved while the canvas still holds them, media is
        /// stopped rather than paused because the view is leaving, and only then are the handlers
        /// detached.
        /// </summary>
        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            // 保存当前幻灯片元素
            SaveCurrentSlideElements();

            // 停止所有媒体
            StopAllMedia();
            
            if (_inkCanvas != null)
            {
                _inkCanvas.ElementsChanged -= OnCanvasElementsChanged;
                _inkCanvas.SelectionChanged -= OnInkCanvasSelectionChanged;
                _inkCanvas.PropertyChanged -= OnInkCanvasPropertyChanged;
            }
            
            // 清理OperationTracker
            _operationTracker?.Dispose();
            _operationTracker = null;

            if (DrawingSettings != null)
            {
                DrawingSettings.PropertyChanged -= OnDrawingSettingsPropertyChanged;
            }

            if (_presentation != null)
            {
                _presentation.PropertyChanged -= OnPresentationPropertyChanged;
            }

            if (DataContext is Slide slide)
            {
                slide.PropertyChanged -= OnSlidePropertyChanged;
            }
        }

        /// <summary>
        /// The save must happen before _currentSlide is reassigned, because saving writes into
        /// whichever slide that field holds. Media is paused before LoadSlideElements clears the
        /// canvas. After the swap, the canvas and background are rebuilt for the new slide.
        /// </summary>
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            lock (_syncLock)
            {
                // 切换前保存旧幻灯片
                if (!_suppressAutoSync)
                {
                    // Skipped while a load or undo/redo holds suppression, since the canvas may
                    // then not match the slide being left.
                    SaveCurrentSlideElements();
                }

                // 停止旧媒体播放
                PauseAllMedia();

                // 取消订阅旧幻灯片的 PropertyChanged
                if (_currentSlide != null)
                {
                    _currentSlide.PropertyChanged -= OnSlidePropertyChanged;
                }

                // 获取新的 Slide
                _currentSlide = DataContext as Slide;

                // 加载新幻灯片元素
                LoadSlideElements();

                // 更新背景图
                UpdateBackground();

                // 订阅新幻灯片的 PropertyChanged
                if (_currentSlide != null)
                {
                    _currentSlide.PropertyChanged += OnSlidePropertyChanged;
                }
            }
        }

        private void OnSlidePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // 当 Metadata 属性发生变化时，刷新背景显示
            if (e.PropertyName == nameof(Domain.Presentation.Slide.Metadata))
            {
                // Only Metadata matters here because the background resource lives in the slide
                // metadata.
                UpdateBackground();
            }
        }

        /// <summary>
        /// 响应 Presentation 属性变化
        /// </summary>
        private void OnPresentationPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // 当背景不透明度发生变化时，更新背景显示
            if (e.PropertyName == nameof(Domain.Presentation.Presentation.BackgroundOpacity))
            {
                // Only the opacity of the existing brush is adjusted, so no new bitmap is read
                // from disk, which suits rapid slider updates.
                UpdateBackgroundOpacity();
            }
        }

        private static void OnHideBackgroundChanged(SlideContentView sender, AvaloniaPropertyChangedEventArgs e)
        {
            sender.UpdateBackground();
        }

        /// <summary>
        /// 更新背景图
        /// </summary>
        private void UpdateBackground()
        {
            // 放映模式下隐藏背景，由全局窗口统一显示背景
            if (HideBackground)
            {
                // A transparent background lets whatever is drawn behind this control show
                // through. The method returns before the slide's resource is consulted.
                Background = new SolidColorBrush(Colors.Transparent);
                return;
            }

            // If DataContext is not a Slide, the previous Background is left as it was.
            if (DataContext is Slide slide)
            {
                Background = CreateBackgroundBrush(slide.Metadata.BackgroundResource);
            }
        }

        /// <summary>
        /// 仅更新背景图的不透明度（用于实时滑块预览）
        /// </summary>
        private void UpdateBackgroundOpacity()
        {
            // Only an ImageBrush is changed; solid-color fallbacks keep their opacity. For
            // example, a presentation opacity of 0.4 makes the current image brush 40% opaque at
            // once.
            if (Background is ImageBrush imageBrush && _presentation != null)
            {
                imageBrush.Opacity = _presentation.BackgroundOpacity;
            }
        }

        /// <summary>
        /// 创建背景画刷
        /// </summary>
        private IBrush CreateBackgroundBrush(ResourceReference? backgroundResource)
        {
            // Fallbacks are chosen as follows: transparent when there is no resource, white for
            // any resource type other than Image, and CreateImageBrush handles image failures.
            if (backgroundResource == null || backgroundResource.IsEmpty)
            {
                return new SolidColorBrush(Colors.Transparent);
            }

            // 获取资源基础路径
            var basePath = _presentation?.ResourceBasePath ?? string.Empty;
            // The resource is resolved against the presentation's base path, or against an empty
            // base path when no presentation is attached.
            var absolutePath = backgroundResource.GetAbsolutePath(basePath);

            switch (backgroundResource.Type)
            {
                case ResourceType.Image:
                    return CreateImageBrush(absolutePath);

                default:
                    return new SolidColorBrush(Colors.White);
            }
        }

        /// <summary>
        /// 创建图片画刷
        /// </summary>
        private IBrush CreateImageBrush(string? imagePath)
        {
            if (string.IsNullOrEmpty(imagePath))
            {
                // Light gray marks an image with no path or a missing file, unlike the transparent
                // brush returned when decoding fails.
                return new SolidColorBrush(Colors.LightGray);
            }

            // 检查文件是否存在
            if (!System.IO.File.Exists(imagePath))
            {
                return new SolidColorBrush(Colors.LightGray);
            }

            try
            {
                // 创建 Bitmap，应用不透明度设置
                var bitmap = new Bitmap(imagePath);
                // Uniform stretch keeps the image's aspect ratio inside the slide. Opacity
                // defaults to 1.0 when no presentation is attached.
                var imageBrush = new ImageBrush(bitmap)
                {
                    Stretch = Stretch.Uniform,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center,
                    Opacity = _presentation?.BackgroundOpacity ?? 1.0,
                };
                
                // 默认使用居中，如果 metadata 中包含水平对齐信息则使用它
                if (DataContext is Domain.Presentation.Slide slide)
                {
                    // Horizontal placement can be overridden per background through its metadata;
                    // vertical alignment always stays centered.
                    var bgResource = slide.Metadata.BackgroundResource;
                    var metadata = bgResource?.Metadata;
                    if (metadata != null && TryGetAlignmentX(metadata, out var parsedAlignX))
                    {
                        imageBrush.AlignmentX = parsedAlignX;
                    }
                }
                
                return imageBrush;
            }
            catch
            {
                // Any exception while decoding the file or building the brush gives a transparent
                // background instead of propagating.
                return new SolidColorBrush(Colors.Transparent);
            }
        }

        /// <summary>
        /// 从 ResourceReference.Metadata 中获取水平对齐方式
        /// 支持 "left"、"center"、"right"（不区分大小写）
        /// </summary>
        private static bool TryGetAlignmentX(Dictionary<string, object> metadata, out AlignmentX alignment)
        {
            // Center is assigned first so that the out value is defined on every false return.
            alignment = AlignmentX.Center;

            if (!metadata.TryGetValue("alignX", out var alignObj))
            {
                return false;
            }

            // Non-string values are compared through ToString. For example, " Right " trims to
            // "Right", lowercases to "right" and yields AlignmentX.Right with true. "middle"
            // returns false, and the caller keeps Center.
            var alignText = alignObj?.ToString()?.Trim();
            if (string.IsNullOrEmpty(alignText))
            {
                return false;
            }

            switch (alignText.ToLowerInvariant())
            {
                case "left":
                    alignment = AlignmentX.Left;
                    return true;
                case "center":
                    alignment = AlignmentX.Center;
                    return true;
                case "right":
                    alignment = AlignmentX.Right;
                    return true;
                default:
                    return false;
            }
        }

        #region 媒体播放方法

        /// <summary>
        /// 暂停当前幻灯片中所有媒体元素（内存 VM 暂停）
        /// 用于切换幻灯片时保留播放状态
        /// </summary>
        public void PauseAllMedia()
        {
            // Only ControlElements whose hosted control implements IMediaControllable are
            // affected; strokes and other controls are skipped.
            if (_inkCanvas == null)
                return;

            var elements = _inkCanvas.GetElements();
            foreach (var element in elements)
            {
                if (element is ControlElement controlElement)
                {
                    var control = controlElement.GetControl();
                    if (control is IMediaControllable player)
                    {
                        player.Pause();
                    }
                }
            }
        }

        /// <summary>
        /// 停止当前幻灯片中所有媒体元素
        /// </summary>
        public void StopAllMedia()
        {
            // Walks the elements the same way as PauseAllMedia but calls Stop; OnUnloaded uses it.
            if (_inkCanvas == null)
                return;

            var elements = _inkCanvas.GetElements();
            foreach (var element in elements)
            {
                if (element is ControlElement controlElement)
                {
                    var control = controlElement.GetControl();
                    if (control is IMediaControllable player)
                    {
                        player.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// 启动自动播放的媒体（如GIF）
        /// 在播放模式激活后调用
        /// </summary>
        public void StartAutoplayMedia()
        {
            // Only GifView controls are started; other media elements are left alone.
            if (_inkCanvas == null)
                return;

            var elements = _inkCanvas.GetElements();
            foreach (var element in elements)
            {
                if (element is ControlElement controlElement)
                {
                    var control = controlElement.GetControl();
                    if (control is GifView gifView)
                    {
                        gifView.Play();
                    }
                }
            }
        }

        #endregion

        #region Undo/Redo 方法

        /// <summary>
        /// 撤销上一操作
        /// </summary>
        public void Undo()
        {
            if (UndoRedoManager?.CanUndo == true)
            {
                // Both flags are raised so that canvas events caused by the undone command are
                // neither recorded as new undo entries nor synced. The slide picks up the result
                // at the next save, such as on unload, a slide switch or GetSlideElements. The
                // finally block lowers the flags even if the command throws.
                _suppressUndoRedo = true;
                _suppressAutoSync = true;  // 撤销/重做时暂时抑制自动同步，避免循环
                try
                {
                    UndoRedoManager.Undo();
                }
                finally
                {
                    _suppressUndoRedo = false;
                    _suppressAutoSync = false;
                }
            }
        }

        /// <summary>
        /// 重做上一撤销的操作
        /// </summary>
        public void Redo()
        {
            if (UndoRedoManager?.CanRedo == true)
            {
                // Mirrors Undo, with the same suppression and restore.
                _suppressUndoRedo = true;
                _suppressAutoSync = true;  // 撤销/重做时暂时抑制自动同步，避免循环
                try
                {
                    UndoRedoManager.Redo();
                }
                finally
                {
                    _suppressUndoRedo = false;
                    _suppressAutoSync = false;
                }
            }
        }

        /// <summary>
        /// 清除所有撤销/重做历史记录
        /// </summary>
        public void ClearUndoHistory()
        {
            UndoRedoManager?.Clear();
        }

        #endregion
        /// <summary>
        /// 切换所有提词器的播放/暂停（查找当前幻灯片中的 TeleprompterView 并执行切换）
        /// </summary>
        public void ToggleTeleprompters()
        {
            // A teleprompter is recognised as a TeleprompterView whose DataContext is a
            // TeleprompterViewModel. Each one is toggled on its own, so views in different states
            // flip in opposite directions.
            if (_inkCanvas == null)
                return;

            var elements = _inkCanvas.GetElements();
            foreach (var element in elements)
            {
                if (element is ControlElement controlElement)
                {
                    var control = controlElement.GetControl();
                    if (control is TeleprompterView view && view.DataContext is TeleprompterViewModel vm)
                    {
                        vm.TogglePlay();
                    }
                }
            }
        }

        #region Canvas 元素事件处理

        /// <summary>
        /// Rebuilds the canvas from the slide in DataContext. Does nothing before the canvas is
        /// loaded or when DataContext is not a Slide.
        /// </summary>
        private void LoadSlideElements()
        {
            if (_inkCanvas == null || DataContext is not Domain.Presentation.Slide slide)
                return;

            lock (_syncLock)
            {
                // Suppression keeps the ClearElements and AddElement calls below from being
                // recorded as undo steps or synced back into the slide.
                _suppressAutoSync = true;
                try
                {
                    _loadIncomplete = false;
                    // 根据 Slide 的 Size 属性设置 InkCanvas 尺寸
                    var slideSize = slide.Metadata.Size;
                    // For example, a slide whose Size is 0 x 720 fails this check and the canvas
                    // becomes 1920 x 1080, while 1280 x 720 is used as it is.
                    if (slideSize.Width <= 0 || slideSize.Height <= 0)
                    {
                        slideSize = new Avalonia.Size(1920, 1080);
                    }

                    _inkCanvas.Width = slideSize.Width;
                    _inkCanvas.Height = slideSize.Height;

                    _inkCanvas.ClearElements();
                    foreach (var element in slide.Elements)
                    {
                        // 为图片/GIF 等资源化 ControlElement 同步 Presentation 的资源基础路径
                        if (element is ControlElement controlElement &&
                            controlElement.Child is Control childControl &&
                            childControl.DataContext is IResourceElement resourceElement)
                        {
                            // Resource-backed child controls receive the presentation's base path
                            // before being added, so relative paths resolve. Without a
                            // presentation the base path is empty.
                            resourceElement.ResourceBasePath = _presentation?.ResourceBasePath ?? string.Empty;
                        }

                        _inkCanvas.AddElement(element);
                    }

                    // 强制重绘 InkCanvas，确保元素正确显示
                    _inkCanvas.InvalidateVisual();

                    // 根据当前工具配置 InkCanvas 的交互状态，确保元素可交互
                    _inkCanvas.ApplyToolConfiguration(_inkCanvas.CurrentTool);
                }
                catch (Exception)
                {
                    // 加载不完整时不回写幻灯片
                    _loadIncomplete = true;
                }
                finally
                {
                    _suppressAutoSync = false;
                }
            }
        }

        /// <summary>
        /// 记录画布变更的调试信息
        /// </summary>
        private static void LogCanvasChange(CanvasElementChangeEventArgs e)
        {
            // Writes to debug output only. For multi-element changes it prints the count,
            // otherwise the single element's type name, or "null" when there is none.
            var element = e.Element;
            if (e.HasMultipleElements)
            {
                var count = e.AffectedElementCount;
                System.Diagnostics.Debug.WriteLine($"[SlideContentView] Canvas changed: {e.ChangeType}, Affected elements: {count} elements");
            }
            else
            {
                var elementType = element?.GetType().Name ?? "null";
                System.Diagnostics.Debug.WriteLine($"[SlideContentView] Canvas changed: {e.ChangeType}, Element: {elementType}");
            }
        }

        /// <summary>
        /// 强制刷新布局，用于解决属性编辑器修改位置后 InkCanvas 不会自动操作的问题
        /// </summary>
        public void RefreshLayout()
        {
            if (_inkCanvas == null)
                return;

            // 强制触发布局更新
            _inkCanvas.InvalidateMeasure();
            // Measure and arrange are both invalidated on the canvas and then on this control, so
            // the parent's scaling is recomputed from the canvas size.
            _inkCanvas.InvalidateArrange();

            // 也触发父容器的重新布局（Viewbox 根据子元素尺寸变化重新计算缩放）
            InvalidateMeasure();
            InvalidateArrange();
        }

        /// <summary>
        /// 大小变化时触发布局刷新
        /// </summary>
        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            // Every size change of this view triggers RefreshLayout.
            base.OnSizeChanged(e);
            RefreshLayout();
        }

        #endregion

        private void OnCanvasElementsChanged(object? sender, CanvasElementChangeEventArgs e)
        {
            // Changes are dropped while loading, during undo/redo or command registration, and
            // when no slide is bound. Only user-driven edits reach the undo stack and the slide.
            if (_suppressAutoSync || _suppressUndoRedo || _currentSlide == null) return;

            lock (_syncLock)
            {
                LogCanvasChange(e);

                switch (e.ChangeType)
                {
                    // === 结构性变更（立即记录 undo）===
                    case CanvasChangeType.ElementAdded:
                        // Structural changes register a command first and then write the canvas
                        // straight into the slide. As a result, the slide's element list matches
                        // right after each add, remove or clear.
                        CreateUndoRedoCommand(e);
                        OnElementsAdded(e.AffectedElements);
                        SyncToSlideImmediate();
                        break;

                    case CanvasChangeType.MultipleElementsAdded:
                        CreateUndoRedoCommand(e);
                        OnElementsAdded(e.AffectedElements);
                        SyncToSlideImmediate();
                        break;

                    case CanvasChangeType.ElementRemoved:
                        CreateUndoRedoCommand(e);
                        OnElementsRemoved(e.AffectedElements);
                        SyncToSlideImmediate();
                        break;

                    case CanvasChangeType.MultipleElementsRemoved:
                        CreateUndoRedoCommand(e);
                        OnElementsRemoved(e.AffectedElements);
                        SyncToSlideImmediate();
                        break;

                    case CanvasChangeType.ElementsCleared:
                        CreateUndoRedoCommand(e);
                        OnElementsCleared();
                        SyncToSlideImmediate();
                        break;

                    // === 属性变更（不记录 undo，但更新视图）===
                    case CanvasChangeType.ElementMoved:
                        // Moves, scales, modifications and batch updates make no undo command
                        // here. Each queues its own sync at background priority, after more urgent
                        // dispatcher work.
                        OnElementsMoved(e.AffectedElements);
                        SyncToSlideDelayed();
                        break;

                    case CanvasChangeType.MultipleElementsMoved:
                        OnElementsMoved(e.AffectedElements);
                        SyncToSlideDelayed();
                        break;

                    case CanvasChangeType.ElementScaled:
                        OnElementsScaled(e.AffectedElements);
                        SyncToSlideDelayed();
                        break;

                    case CanvasChangeType.MultipleElementsScaled:
                        OnElementsScaled(e.AffectedElements);
                        SyncToSlideDelayed();
                        break;

                    case CanvasChangeType.ElementModified:
                        OnElementsModified(e.AffectedElements);
                        SyncToSlideDelayed();
                        break;

                    case CanvasChangeType.BatchUpdate:
                        OnBatchUpdate();
                        SyncToSlideDelayed();
                        break;
                }
            }
        }

        /// <summary>
        /// InkCanvas选择变化事件处理
        /// </summary>
        private void OnInkCanvasSelectionChanged(object? sender, IEnumerable<ISlideElement> selectedElements)
        {
            SelectionChanged?.Invoke(this, selectedElements);
        }

        /// <summary>
        /// InkCanvas属性变化事件处理（用于检测工具变化）
        /// </summary>
        private void OnInkCanvasPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Tool changes made inside the canvas are mirrored to CurrentTool so that bindings see
            // them. Setting CurrentTool runs OnCurrentToolChanged, which writes the same tool back
            // to the canvas, and then ToolChanged is raised.
            if (e.Property == InkCanvas.CurrentToolProperty && e.NewValue is InkTool tool)
            {
                CurrentTool = tool;
                ToolChanged?.Invoke(this, tool);
            }
        }

        /// <summary>
        /// 创建对应的undo/redo命令
        /// </summary>
        private void CreateUndoRedoCommand(CanvasElementChangeEventArgs e)
        {
            if (UndoRedoManager == null || _inkCanvas == null)
                return;

            // Single-element cases need e.Element and multi-element cases need a non-empty
            // AffectedElements; otherwise no command is made, and the same holds for move, scale,
            // modify and batch changes. A clear always makes a command from the affected elements.
            IUndoRedoCommand? command = e.ChangeType switch
            {
                CanvasChangeType.ElementAdded when e.Element != null
                    => new AddedElementCommand(_inkCanvas, e.Element),

                CanvasChangeType.MultipleElementsAdded when e.AffectedElements.Count > 0
                    => new AddedMultipleElementsCommand(_inkCanvas, e.AffectedElements),

                CanvasChangeType.ElementRemoved when e.Element != null
                    => new RemovedElementCommand(_inkCanvas, e.Element),

                CanvasChangeType.MultipleElementsRemoved when e.AffectedElements.Count > 0
                    => new RemovedMultipleElementsCommand(_inkCanvas, e.AffectedElements),

                CanvasChangeType.ElementsCleared
                    => new ClearedElementsCommand(_inkCanvas, e.AffectedElements),

                _ => null
            };

            if (command != null)
            {
                // The canvas change has already happened, so the command is registered as
                // executed. The flag keeps any canvas event raised during registration from
                // re-entering this path.
                _suppressUndoRedo = true;
                try
                {
                    UndoRedoManager.AddExecutedCommand(command);
                }
                finally
                {
                    _suppressUndoRedo = false;
                }
            }
        }

        private void OnElementsAdded(IReadOnlyList<ISlideElement> elements)
        {
            var count = elements.Count;
        }

        private void OnElementsRemoved(IReadOnlyList<ISlideElement> elements)
        {
            var count = elements.Count;
        }

        private void OnElementsCleared()
        {
        }

        private void OnElementsMoved(IReadOnlyList<ISlideElement> elements)
        {
            var count = elements.Count;
        }

        private void OnElementsScaled(IReadOnlyList<ISlideElement> elements)
        {
            var count = elements.Count;
        }

        private void OnElementsModified(IReadOnlyList<ISlideElement> elements)
        {
            var count = elements.Count;
        }

        private void OnBatchUpdate()
        {
        }

        /// <summary>
        /// 立即同步元素到当前幻灯片（用于结构性变更）
        /// </summary>
        private void SyncToSlideImmediate()
        {
            // The whole canvas list replaces the slide's elements through SetElements. Errors are
            // swallowed so that a failed sync never interrupts the edit.
            if (_inkCanvas == null || _currentSlide == null || _loadIncomplete)
                return;

            try
            {
                var elements = _inkCanvas.GetElements();

                // 重新设置幻灯片的元素
                _currentSlide.SetElements(elements);
            }
            catch (Exception)
            {
                // 忽略错误
            }
        }

        /// <summary>
        /// 获取当前画布上选中的元素
        /// </summary>
        public IEnumerable<ISlideElement> GetSelectedElements()
        {
            return _inkCanvas?.GetSelectedElements();
        }

        /// <summary>
        /// 延迟同步元素到当前幻灯片（用于属性变更）
        /// </summary>
        private void SyncToSlideDelayed()
        {
            // The flags and the slide are checked when the queued work runs, not when it is
            // queued. A sync queued before a slide switch therefore writes the canvas into the
            // slide bound at run time, which the switch has already loaded into the canvas.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_suppressAutoSync || _currentSlide == null || _inkCanvas == null || _loadIncomplete)
                    return;

                try
                {
                    var elements = _inkCanvas.GetElements();
                    _currentSlide.SetElements(elements);
                }
                catch (Exception)
                {
                    // 忽略错误
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// 手动将当前画布中的元素同步到幻灯片
        /// </summary>
        public void SaveCurrentSlideElements()
        {
            // Public and used by GetSlideElements, OnUnloaded, AddElements and slide switching. It
            // ignores _suppressAutoSync, so callers that must not write back check that flag
            // themselves.
            if (_inkCanvas == null || _currentSlide == null || _loadIncomplete)
                return;

            lock (_syncLock)
            {
                try
                {
                    var elements = _inkCanvas.GetElements();
                    _currentSlide.SetElements(elements);
                }
                catch (Exception)
                {
                    // 忽略错误
                }
            }
        }

        /// <summary>
        /// 获取当前幻灯片的所有元素
        /// </summary>
        public IEnumerable<ISlideElement> GetSlideElements()
        {
            // Saving first makes the returned collection reflect the canvas, including edits a
            // pending delayed sync has not yet written.
            SaveCurrentSlideElements();
            return _currentSlide?.Elements ?? Enumerable.Empty<ISlideElement>();
        }

        /// <summary>
        /// 批量添加元素到当前幻灯片的 InkCanvas（用于导入 PDF 等场景）
        /// 与 GetSlideElements 互为逆操作
        /// </summary>
        public void AddElements(IEnumerable<ISlideElement> elements)
        {
            if (_inkCanvas == null || elements == null)
                return;

            // Materialised once so the same list drives both the insertion loop and the undo
            // command.
            var elementList = elements.ToList();

            // 暂时抑制 undo/redo 记录
            _suppressUndoRedo = true;
            // With the flag raised, each AddElement event is ignored, so no per-element command or
            // immediate sync occurs; that is why the explicit save below is needed.
            try
            {
                foreach (var element in elementList)
                {
                    _inkCanvas.AddElement(element);
                }

                // 手动保存一次（等价于 GetSlideElements 内部的 SaveCurrentSlideElements）
                SaveCurrentSlideElements();
            }
            finally
            {
                _suppressUndoRedo = false;
            }

            // 手动添加一条 undo 命令（对应一次批量添加的撤销）
            if (UndoRedoManager != null && elementList.Count > 0)
            {
                // Registered after the flag drops so that the batch becomes one undo step. One
                // element gives an AddedElementCommand, three give a single
                // AddedMultipleElementsCommand, and an empty input adds no command.
                IUndoRedoCommand command = elementList.Count == 1
                    ? new AddedElementCommand(_inkCanvas, elementList[0])
                    : new AddedMultipleElementsCommand(_inkCanvas, elementList);
                UndoRedoManager.AddExecutedCommand(command);
            }
        }

        /// <summary>
        /// 在当前画布上选中指定的元素
        /// </summary>
        public void SetSelectedElements(IEnumerable<ISlideElement> elements)
        {
            _inkCanvas?.SetSelectedElements(elements);
        }

        /// <summary>
        /// 清空当前幻灯片的所有元素
        /// </summary>
        public void ClearSlideElements()
        {
            // Goes straight to the canvas. Whether the slide and the undo stack follow depends on
            // the change event the canvas raises, which OnCanvasElementsChanged handles like any
            // other clear.
            _inkCanvas?.ClearElements();
        }

        /// <summary>
        /// 为 ChangeAnimation 准备内容元素：将所有元素设置为 opacity=0 且 IsVisible=false。
        /// </summary>
        public void PrepareElementsForAnimation()
        {
            // Works on the slide's element objects after a save. Only ControlElement and
            // StrokeElement instances are hidden; other element types keep their state.
            var elements = GetSlideElements();
            foreach (var element in elements)
            {
                if (element is ControlElement controlElement)
                {
                    controlElement.Opacity = 0;
                    controlElement.IsVisible = false;
                }
                else if (element is StrokeElement strokeElement)
                {
                    strokeElement.Opacity = 0;
                    strokeElement.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// 将当前幻灯片的所有元素立即设为可见（用于无动效的情况）。
        /// </summary>
        public void ShowAllElementsInstantly()
        {
            // Counterpart of PrepareElementsForAnimation: restores full opacity and visibility on
            // the same two element types.
            var elements = GetSlideElements();
            foreach (var element in elements)
            {
                if (element is ControlElement controlElement)
                {
                    controlElement.Opacity = 1;
                    controlElement.IsVisible = true;
                }
                else if (element is StrokeElement strokeElement)
                {
                    strokeElement.Opacity = 1;
                    strokeElement.IsVisible = true;
                }
            }
        }
    }
}
