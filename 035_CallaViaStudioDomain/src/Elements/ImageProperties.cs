/*
 * Holds the editable state of an image element: source path and resource root, an optional PDF
 * fragment, stretch and rotation, animation flags, image-map zoom and offsets, PDF and document
 * provenance, and formula data. It converts that state to and from a string-keyed dictionary.
 * Setters normalize input, skip no-op writes and call Notify, which raises Changed and
 * PropertyChanged unless a batch from BeginBatch is open; closing the outermost BatchScope then
 * publishes one change. Changing the path, root or fragment advances a resource version and drops
 * the recorded source pixel size, which the renderer reports back through SetSourcePixelSize.
 * Concurrent readers use volatile or interlocked reads for the fragment, animation flag, version
 * and pixel size, or take a detached copy through CreateRenderSnapshot, which refuses while a
 * batch is open.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>图片属性</summary>
public class ImageProperties : IElementProperties
{
    public event Action? Changed;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>创建渲染快照。快照不携带失效事件。</summary>
    public ImageProperties CreateRenderSnapshot()
    {
        // 批量变更未提交时不拍快照，避免读到半途状态。
        if (Volatile.Read(in _suppressCount) is not 0)
            throw new InvalidDataException("Image render input has an uncommitted batch.");
        // MemberwiseClone is shallow, so the copy shares the current SourcePixelDimensions and
        // PdfFragmentSource instances; a size reported on either object shows on both until a
        // resource change swaps a new dimensions instance into one of them.
        var copy = (ImageProperties)MemberwiseClone();
        copy.Changed = null;
        copy.PropertyChanged = null;
        // The counter is reset in case a batch opened on the original between the check and the
        // clone, which would otherwise leave the copy suppressed and unable to be snapshotted.
        copy._suppressCount = 0;
        return copy;
    }

    /// <summary>
    /// Grows by one on each path, root or fragment change, so comparing it with a remembered value
    /// shows whether the resource changed since then.
    /// </summary>
    public long ResourceVersion => Interlocked.Read(in _resourceVersion);

    /// <summary>
    /// Reads 0 after each resource change until the renderer reports a size again.
    /// </summary>
    public int SourcePixelWidth => Volatile.Read(ref _sourcePixels).Width;

    public int SourcePixelHeight => Volatile.Read(ref _sourcePixels).Height;

    /// <summary>
    /// Packs width and height into one long so Set replaces both with a single atomic exchange.
    /// </summary>
    private sealed class SourcePixelDimensions
    {
        private long _packed;
        /// <summary>
        /// Width is the high 32 bits and Height the low 32: Set(1920, 1080) stores (1920 &lt;&lt;
        /// 32) | 1080, which reads back as 1920 and 1080.
        /// </summary>
        public int Width => (int)(Interlocked.Read(in _packed) >> 32);
        public int Height => (int)(Interlocked.Read(in _packed) & uint.MaxValue);

        public void Set(int width, int height) =>
            Interlocked.Exchange(ref _packed, ((long)width << 32) | (uint)height);
    }

    private string _imagePath = string.Empty;
    private string _resourceBasePath = string.Empty;
    private string _formulaLatex = string.Empty;
    private string _formulaColor = string.Empty;
    /// <summary>
    /// ImportProperties does not reset this field, so an import without a stretch key keeps the
    /// current value.
    /// </summary>
    private int _stretch = 2;
    private double _rotation;
    private int _formulaVersion;
    private bool _useNearestNeighbor;
    private bool _autoplay = true;
    private bool _loop = true;
    private bool _isAnimatedSource;
    private bool _enableImageMap;
    private bool _imageMapUseSourceScale;
    private bool _imageMapShowControls = true;
    /// <summary>
    /// These defaults match the normal-mode range that ImageMapUseSourceScale and ImportProperties
    /// restore, and ExportProperties compares against them to decide whether to write the image-map
    /// block.
    /// </summary>
    private double _currentZoom = 1.0;
    private double _minZoom = 1.0;
    private double _maxZoom = 10.0;
    private double _imageMapInsetLeft;
    private double _imageMapInsetRight;
    private bool _imageMapAutoWidgetChrome;
    private double _offsetX;
    private double _offsetY;
    private int _pageNumber;
    private string _sourcePdfPath = string.Empty;
    private string _pdfGroupId = string.Empty;
    private string _sourceDocumentPath = string.Empty;
    private string _documentGroupId = string.Empty;
    private PdfFragmentSource? _pdfFragment; // read lock-free by render threads
    /// <summary>
    /// Depth of open batches; Notify stays silent while it is above zero.
    /// </summary>
    private int _suppressCount;
    /// <summary>
    /// Replaced rather than reset in place by AdvanceResourceVersion, so a renderer that fetched
    /// the old instance can only write into the discarded one.
    /// </summary>
    private SourcePixelDimensions _sourcePixels = new();
    private long _resourceVersion;

    /// <summary>Animated-image playback.</summary>
    public bool Autoplay { get => _autoplay; set { if (_autoplay == value) return; _autoplay = value; Notify(); } }
    /// <summary>Animated-image looping.</summary>
    public bool Loop { get => _loop; set { if (_loop == value) return; _loop = value; Notify(); } }

    /// <summary>Animation is transient; writing it must not mark a project dirty.</summary>
    public bool IsAnimatedSource => Volatile.Read(ref _isAnimatedSource);
    public bool IsAnimated => IsAnimatedSource;
    /// <summary>An animated image whose playback runs by itself.</summary>
    public bool IsActive => IsAnimatedSource && Autoplay;
    /// <summary>Runtime hand-off flag: the element's own audio is muted while a player owns it; never marks the project dirty.</summary>
    public bool SuppressAudio { get; set; }
    public void SetAnimatedSource(bool animated)
    {
        // Bypasses Notify: only PropertyChanged is raised, Changed is not, and the event fires
        // even inside an open batch.
        if (Volatile.Read(ref _isAnimatedSource) == animated) return;
        Volatile.Write(ref _isAnimatedSource, animated);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAnimatedSource)));
    }

    /// <summary>是否使用最近邻采样（像素风放大）。</summary>
    public bool UseNearestNeighbor { get => _useNearestNeighbor; set { if (_useNearestNeighbor == value) return; _useNearestNeighbor = value; Notify(); } }

    /// <summary>
    /// PDF fragment. Lock-free read on render threads.
    /// </summary>
    public PdfFragmentSource? PdfFragment
    {
        get => Volatile.Read(ref _pdfFragment);
        set
        {
            // Compares through the getter with ==, so the equality PdfFragmentSource defines
            // decides whether a set is a no-op.
            if (PdfFragment == value) return;
            Volatile.Write(ref _pdfFragment, value);
            // A different fragment is a different render resource, so the version advances and the
            // reported pixel size is dropped.
            AdvanceResourceVersion();
            Notify();
        }
    }

    /// <summary>PDF 残片的绝对路径，按图片相同的语义由资源基础路径展开。</summary>
    public string? AbsolutePdfFragmentPath
    {
        get
        {
            var fragment = PdfFragment;
            if (fragment is null) return null;
            // A relative fragment path is joined to the resource root; a rooted path or an empty
            // root passes through unchanged.
            return !string.IsNullOrEmpty(_resourceBasePath) && !Path.IsPathRooted(fragment.Path)
                ? Path.Combine(_resourceBasePath, fragment.Path)
                : fragment.Path;
        }
    }

    /// <summary>文件路径（相对于 MediaResources 文件夹）</summary>
    public string ImagePath
    {
        get => _imagePath;
        set
        {
            var normalized = value ?? string.Empty;
            if (string.Equals(_imagePath, normalized, StringComparison.Ordinal)) return;
            _imagePath = normalized;
            // Any new path clears the PDF fragment without a separate notification for it;
            // assigning the same path returns early and keeps the fragment.
            Volatile.Write(ref _pdfFragment, null);
            AdvanceResourceVersion();
            Notify();
        }
    }

    /// <summary>缩放模式</summary>
    public int Stretch { get => _stretch; set { var v = Math.Clamp(value, 0, 3); if (_stretch != v) { _stretch = v; Notify(); } } }

    /// <summary>旋转角度（0-360度）</summary>
    public double Rotation { get => _rotation; set { var v = double.IsFinite(value) ? ((value % 360.0 + 360.0) % 360.0) : 0.0; if (Math.Abs(_rotation - v) > 0.01) { _rotation = v; Notify(); } } }

    /// <summary>资源文件基础路径（MediaResources 文件夹的绝对路径）</summary>
    public string ResourceBasePath
    {
        get => _resourceBasePath;
        set
        {
            var normalized = value ?? string.Empty;
            if (string.Equals(_resourceBasePath, normalized, StringComparison.Ordinal)) return;
            _resourceBasePath = normalized;
            AdvanceResourceVersion();
            Notify();
            // AbsoluteImagePath is derived from the root, so a second PropertyChanged names it
            // explicitly.
            Notify(nameof(AbsoluteImagePath));
        }
    }

    /// <summary>源公式字符串</summary>
    public string FormulaLatex { get => _formulaLatex; set { if (!string.Equals(_formulaLatex, value, StringComparison.Ordinal)) { _formulaLatex = value ?? string.Empty; Notify(); } } }
    /// <summary>公式版本。0 = 非公式元素。</summary>
    public int FormulaVersion { get => _formulaVersion; set { var normalized = Math.Max(0, value); if (_formulaVersion != normalized) { _formulaVersion = normalized; Notify(); } } }
    /// <summary>公式颜色。</summary>
    public string FormulaColor { get => _formulaColor; set { if (!string.Equals(_formulaColor, value, StringComparison.Ordinal)) { _formulaColor = value ?? string.Empty; Notify(); } } }
    /// <summary>
    /// Both conditions are needed: a positive version with blank LaTeX, or LaTeX with version 0,
    /// counts as a plain image and its formula fields are not exported.
    /// </summary>
    public bool IsFormula => _formulaVersion > 0 && !string.IsNullOrWhiteSpace(_formulaLatex);

    /// <summary>图片装配式局部图；关闭时按普通矩形图片渲染和编辑。</summary>
    public bool EnableImageMap
    {
        get => _enableImageMap;
        set { if (_enableImageMap != value) { _enableImageMap = value; Notify(); } }
    }

    /// <summary>图片装配式布局缩放。</summary>
    public double CurrentZoom
    {
        get => _currentZoom;
        set
        {
            if (!double.IsFinite(value)) return;
            // Clamped into [MinZoom, MaxZoom]; changes within the tolerance (1e-12 in source-scale
            // mode, 0.001 otherwise) are dropped, so source-scale zoom keeps much finer steps.
            var normalized = Math.Clamp(value, _minZoom, _maxZoom);
            if (Math.Abs(_currentZoom - normalized) > (_imageMapUseSourceScale ? 0.000000000001 : 0.001)) { _currentZoom = normalized; Notify(); }
        }
    }

    /// <summary>
    /// 图片装配式布局偏移量 X。普通局部图保留显示像素语义；源图等比
    /// 映射开启时，这里保存源图 U 轴比例中心。
    /// </summary>
    public double OffsetX
    {
        get => _offsetX;
        set
        {
            if (!double.IsFinite(value)) return;
            // In source-scale mode the offset is a 0 to 1 fraction and is clamped; otherwise any
            // finite value is stored, e.g. 1.4 becomes 1.0 in source-scale mode and stays 1.4
            // otherwise.
            var normalized = _imageMapUseSourceScale ? Math.Clamp(value, 0.0, 1.0) : value;
            if (Math.Abs(_offsetX - normalized) > (_imageMapUseSourceScale ? 0.000000000001 : 0.01)) { _offsetX = normalized; Notify(); }
        }
    }

    /// <summary>图片装配式布局偏移量 Y；语义同 <see cref="OffsetX"/>。</summary>
    public double OffsetY
    {
        get => _offsetY;
        set
        {
            if (!double.IsFinite(value)) return;
            var normalized = _imageMapUseSourceScale ? Math.Clamp(value, 0.0, 1.0) : value;
            if (Math.Abs(_offsetY - normalized) > (_imageMapUseSourceScale ? 0.000000000001 : 0.01)) { _offsetY = normalized; Notify(); }
        }
    }

    /// <summary>允许的图片装配式布局最小缩放。</summary>
    public double MinZoom
    {
        get => _minZoom;
        set
        {
            if (!double.IsFinite(value)) return;
            // The floor is 1e-6 in source-scale mode and 1.0 otherwise, and the ceiling is the
            // current maximum, so the minimum cannot pass MaxZoom.
            var floor = _imageMapUseSourceScale ? 0.000001 : 1.0;
            var normalized = Math.Clamp(value, floor, _maxZoom);
            if (Math.Abs(_minZoom - normalized) <= (_imageMapUseSourceScale ? 0.000000000001 : 0.001)) return;
            var previousZoom = _currentZoom;
            _minZoom = normalized;
            // Raising the minimum can push the zoom up: with zoom 2 and a new minimum of 3, zoom
            // becomes 3 and CurrentZoom gets its own notification.
            _currentZoom = Math.Clamp(_currentZoom, _minZoom, _maxZoom);
            Notify();
            if (Math.Abs(previousZoom - _currentZoom) > (_imageMapUseSourceScale ? 0.000000000001 : 0.001))
                Notify(nameof(CurrentZoom));
        }
    }

    /// <summary>允许的图片装配式布局最大缩放。</summary>
    public double MaxZoom
    {
        get => _maxZoom;
        set
        {
            if (!double.IsFinite(value)) return;
            // Normal mode allows up to 20, above the default of 10 that a mode switch or import
            // restores; the floor is the current minimum.
            var ceiling = _imageMapUseSourceScale ? 1_000_000.0 : 20.0;
            var normalized = Math.Clamp(value, _minZoom, ceiling);
            if (Math.Abs(_maxZoom - normalized) <= (_imageMapUseSourceScale ? 0.000000000001 : 0.001)) return;
            var previousZoom = _currentZoom;
            _maxZoom = normalized;
            // Lowering the maximum below the zoom pulls it down, e.g. zoom 8 with a new maximum of
            // 5 becomes 5.
            _currentZoom = Math.Clamp(_currentZoom, _minZoom, _maxZoom);
            Notify();
            if (Math.Abs(previousZoom - _currentZoom) > (_imageMapUseSourceScale ? 0.000000000001 : 0.001))
                Notify(nameof(CurrentZoom));
        }
    }

    /// <summary>源图等比例映射模式。切换时重置缩放范围和偏移量。</summary>
    public bool ImageMapUseSourceScale
    {
        get => _imageMapUseSourceScale;
        set
        {
            if (_imageMapUseSourceScale == value) return;
            // Fields are written directly under one batch so range, zoom and offsets change
            // together and observers get a single change when the scope ends, not one per field.
            using var _ = BeginBatch();
            _imageMapUseSourceScale = value;
            // The range is replaced by the new mode's defaults and zoom is clamped into it;
            // offsets reset because they hold display pixels in one mode and source fractions in
            // the other.
            _minZoom = value ? 0.000001 : 1.0;
            _maxZoom = value ? 1_000_000.0 : 10.0;
            _currentZoom = Math.Clamp(_currentZoom, _minZoom, _maxZoom);
            _offsetX = 0.0;
            _offsetY = 0.0;
            Notify();
        }
    }

    /// <summary>图片左侧内缩量。</summary>
    public double ImageMapInsetLeft
    {
        get => _imageMapInsetLeft;
        // Non-finite values are ignored and others clamped to 0 through 1,000,000, the same range
        // ImportProperties applies.
        set { if (!double.IsFinite(value)) return; var normalized = Math.Clamp(value, 0.0, 1_000_000.0); if (_imageMapInsetLeft != normalized) { _imageMapInsetLeft = normalized; Notify(); } }
    }

    /// <summary>图片右侧内缩量。</summary>
    public double ImageMapInsetRight
    {
        get => _imageMapInsetRight;
        set { if (!double.IsFinite(value)) return; var normalized = Math.Clamp(value, 0.0, 1_000_000.0); if (_imageMapInsetRight != normalized) { _imageMapInsetRight = normalized; Notify(); } }
    }

    /// <summary>
    /// 是否自动生成图片装配式控件外框。
    /// </summary>
    public bool ImageMapAutoWidgetChrome
    {
        get => _imageMapAutoWidgetChrome;
        set { if (_imageMapAutoWidgetChrome == value) return; _imageMapAutoWidgetChrome = value; Notify(); }
    }

    /// <summary>图片装配式控制面板显示开关。</summary>
    public bool ImageMapShowControls
    {
        get => _imageMapShowControls;
        set { if (_imageMapShowControls == value) return; _imageMapShowControls = value; Notify(); }
    }

    /// <summary>PDF 页码。0 = 非 PDF 元素。</summary>
    public int PageNumber { get => _pageNumber; set { var normalized = Math.Max(0, value); if (_pageNumber != normalized) { _pageNumber = normalized; Notify(); } } }

    /// <summary>单页 PDF 的源路径。</summary>
    public string SourcePdfPath
    {
        get => _sourcePdfPath;
        set { if (!string.Equals(_sourcePdfPath, value, StringComparison.Ordinal)) { _sourcePdfPath = value ?? string.Empty; Notify(); } }
    }

    /// <summary>PDF 导入组标识。</summary>
    public string PdfGroupId
    {
        get => _pdfGroupId;
        set { if (!string.Equals(_pdfGroupId, value, StringComparison.Ordinal)) { _pdfGroupId = value ?? string.Empty; Notify(); } }
    }

    /// <summary>源文档路径。空 = 非文档身份。</summary>
    public string SourceDocumentPath
    {
        get => _sourceDocumentPath;
        set
        {
            var normalized = value ?? string.Empty;
            if (string.Equals(_sourceDocumentPath, normalized, StringComparison.Ordinal)) return;
            _sourceDocumentPath = normalized;
            Notify();
        }
    }

    /// <summary>与 <see cref="SourceDocumentPath"/> 配套的文档组标识。</summary>
    public string DocumentGroupId
    {
        get => _documentGroupId;
        set
        {
            var normalized = value ?? string.Empty;
            if (string.Equals(_documentGroupId, normalized, StringComparison.Ordinal)) return;
            _documentGroupId = normalized;
            Notify();
        }
    }

    /// <summary>
    /// 计算属性：完整的绝对图片路径。
    /// - 绝对路径：直接返回（不依赖工程）
    /// - 相对路径：`资源 + 路径` 拼接（依赖工程）
    /// </summary>
    public string AbsoluteImagePath
    {
        get
        {
            // Only a relative path with a non-empty root is joined; otherwise the stored path is
            // returned as is.
            if (!string.IsNullOrEmpty(_resourceBasePath) && !Path.IsPathRooted(_imagePath))
                return Path.Combine(_resourceBasePath, _imagePath);
            return _imagePath;
        }
    }

    /// <summary>同一写入组内批量设置资源根和相对路径，避免两次 Changed 造成半完成读取。</summary>
    public void SetResourceAndPath(string? resourceBasePath, string? imagePath)
    {
        // The batch makes the pair one change: disposing it publishes Changed and PropertyChanged
        // once, even when both values already match.
        using var _ = BeginBatch();
        var normalizedBase = resourceBasePath ?? string.Empty;
        var normalizedPath = imagePath ?? string.Empty;
        if (!string.Equals(_resourceBasePath, normalizedBase, StringComparison.Ordinal) ||
            !string.Equals(_imagePath, normalizedPath, StringComparison.Ordinal))
        {
            // The fragment is cleared only when the path itself changes; a new root alone keeps
            // it.
            if (!string.Equals(_imagePath, normalizedPath, StringComparison.Ordinal))
                Volatile.Write(ref _pdfFragment, null);
            _resourceBasePath = normalizedBase;
            _imagePath = normalizedPath;
            // One version advance covers both fields.
            AdvanceResourceVersion();
        }
    }

    /// <summary>Renderer callback with the decoded source size. 0 = unknown.</summary>
    public void SetSourcePixelSize(int width, int height)
    {
        // Negative sizes are stored as 0, the unknown value.
        var current = Volatile.Read(ref _sourcePixels);
        current.Set(Math.Max(0, width), Math.Max(0, height));
    }

    /// <summary>
    /// Advance the resource version and reset the source pixel size.
    /// </summary>
    private void AdvanceResourceVersion()
    {
        // The fresh instance drops the size reported for the previous resource, so width and
        // height read 0 until the renderer calls SetSourcePixelSize again.
        Volatile.Write(ref _sourcePixels, new SourcePixelDimensions());
        Interlocked.Increment(ref _resourceVersion);
    }

    /// <summary>Resets zoom and offsets.</summary>
    public void ResetFrameView()
    {
        // The three setters below stay silent inside the batch; the scope end publishes a single
        // change.
        using var _ = BeginBatch();
        // Source-scale mode returns to 1.0, clamped by the setter into the range; normal mode
        // returns to the current minimum.
        CurrentZoom = _imageMapUseSourceScale ? 1.0 : _minZoom;
        OffsetX = 0.0;
        OffsetY = 0.0;
    }

    /// <summary>
    /// Dictionary keys that hold resource paths, as ExportProperties writes them.
    /// </summary>
    private static readonly string[] _imageResourceKeys =
        new[] { "imagePath", "pdfFragmentSourcePath" };

    public virtual IReadOnlyList<string> ResourcePropertyKeys => _imageResourceKeys;

    public Dictionary<string, object?> ExportProperties()
    {
        // Whole-number fields such as stretch are written as double, the only numeric type
        // ImportProperties accepts, so an exported dictionary reimports to the same values.
        var dict = new Dictionary<string, object?>
        {
            ["imagePath"] = _imagePath,
            ["stretch"] = (double)_stretch,
            ["useNearestNeighbor"] = _useNearestNeighbor,
            ["rotation"] = _rotation,
        };
        // 动画开关默认开启不写入，保持旧工程 JSON 简洁。
        if (!_autoplay) dict["autoplay"] = false;
        if (!_loop) dict["loop"] = false;
        // 图片装配式布局仅在任一设置偏离默认值时写出；其余单帧图片保持原始 JSON 形状。
        if (_enableImageMap || _imageMapUseSourceScale || _imageMapInsetLeft != 0.0 || _imageMapInsetRight != 0.0 ||
            _imageMapAutoWidgetChrome || !_imageMapShowControls ||
            _minZoom != 1.0 || _maxZoom != 10.0 || _currentZoom != 1.0 || _offsetX != 0.0 || _offsetY != 0.0)
        {
            if (_enableImageMap) dict["enableImageMap"] = true;
            if (_imageMapUseSourceScale) dict["imageMapUseSourceScale"] = true;
            if (_imageMapInsetLeft != 0.0) dict["imageMapInsetLeft"] = _imageMapInsetLeft;
            if (_imageMapInsetRight != 0.0) dict["imageMapInsetRight"] = _imageMapInsetRight;
            if (_imageMapAutoWidgetChrome) dict["imageMapAutoWidgetChrome"] = true;
            if (!_imageMapShowControls) dict["imageMapShowControls"] = false;
            // Once the block is written, the zoom range, zoom and both offsets are included
            // together.
            dict["minZoom"] = _minZoom;
            dict["maxZoom"] = _maxZoom;
            dict["currentZoom"] = _currentZoom;
            dict["offsetX"] = _offsetX;
            dict["offsetY"] = _offsetY;
        }
        // PDF 页来源只在页码存在时出现；普通单帧图片保持原始 JSON 形状。
        if (_pageNumber > 0)
        {
            // Page number, source path and group id are written together whenever the page is
            // positive, even if the strings are empty.
            dict["pageNumber"] = (double)_pageNumber;
            dict["sourcePdfPath"] = _sourcePdfPath;
            dict["pdfGroupId"] = _pdfGroupId;
        }
        if (!string.IsNullOrEmpty(_sourceDocumentPath))
        {
            dict["sourceDocumentPath"] = _sourceDocumentPath;
        }
        if (!string.IsNullOrEmpty(_documentGroupId))
        {
            dict["documentGroupId"] = _documentGroupId;
        }
        // The fragment is read once so all six keys come from the same instance even if another
        // thread replaces it.
        var pdfFragment = PdfFragment;
        if (pdfFragment is not null)
        {
            dict["pdfFragmentSourcePath"] = pdfFragment.Path;
            dict["pdfFragmentPage"] = (double)pdfFragment.Page;
            dict["pdfFragmentX"] = pdfFragment.Region.X;
            dict["pdfFragmentY"] = pdfFragment.Region.Y;
            dict["pdfFragmentWidth"] = pdfFragment.Region.Width;
            dict["pdfFragmentHeight"] = pdfFragment.Region.Height;
        }
        // 可重新编辑的 LaTeX 作为可选扩展字段写出。
        if (IsFormula)
        {
            dict["formulaLatex"] = _formulaLatex;
            dict["formulaVersion"] = (double)_formulaVersion;
            if (!string.IsNullOrWhiteSpace(_formulaColor))
                dict["formulaColor"] = _formulaColor;
        }
        return dict;
    }

    public void ImportProperties(Dictionary<string, object?> dict)
    {
        // The whole import runs in one batch: field writes and the setters used below stay silent,
        // and one change is published when the block ends.
        using (BeginBatch())
        {
            // 导入前清空公式字段，载荷省略 `formula*` 时普通图片不会被误判为公式。
            _formulaLatex = string.Empty;
            _formulaVersion = 0;
            _formulaColor = string.Empty;
            // Image-map, PDF, document and formula fields are reset first so keys missing from the
            // payload mean defaults; image path, stretch and rotation keep their current values
            // when absent.
            _enableImageMap = false;
            // The source-scale flag is read first because the zoom floor, ceiling and offset
            // clamps below depend on it.
            _imageMapUseSourceScale = dict.GetValueOrDefault("imageMapUseSourceScale") is bool sourceScale && sourceScale;
            _imageMapInsetLeft = dict.GetValueOrDefault("imageMapInsetLeft") is double left && double.IsFinite(left)
                ? Math.Clamp(left, 0.0, 1_000_000.0) : 0.0;
            _imageMapInsetRight = dict.GetValueOrDefault("imageMapInsetRight") is double right && double.IsFinite(right)
                ? Math.Clamp(right, 0.0, 1_000_000.0) : 0.0;
            _imageMapAutoWidgetChrome = dict.GetValueOrDefault("imageMapAutoWidgetChrome") is bool autoWidget && autoWidget;
            // A missing or non-bool value keeps the controls shown.
            _imageMapShowControls = dict.GetValueOrDefault("imageMapShowControls") is not bool imageMapShowControls || imageMapShowControls;
            _currentZoom = 1.0;
            _offsetX = 0.0;
            _offsetY = 0.0;
            _minZoom = _imageMapUseSourceScale ? 0.000001 : 1.0;
            _maxZoom = _imageMapUseSourceScale ? 1_000_000.0 : 10.0;
            _pageNumber = 0;
            _sourcePdfPath = string.Empty;
            _pdfGroupId = string.Empty;
            _sourceDocumentPath = string.Empty;
            _documentGroupId = string.Empty;
            PdfFragmentSource? pdfFragment = null;
            // A fragment is built only when the source path is a non-blank string; without one the
            // fragment ends up null and any existing fragment is cleared.
            if (dict.TryGetValue("pdfFragmentSourcePath", out var rawPdfFragmentPath) &&
                rawPdfFragmentPath is string pdfFragmentPath && !string.IsNullOrWhiteSpace(pdfFragmentPath))
            {
                // The page must be a finite whole number from 1 to int.MaxValue, so 3.0 passes and
                // 2.5 or 0 do not; the region values only need to be doubles.
                if (dict.TryGetValue("pdfFragmentPage", out var rawPdfFragmentPage) &&
                    rawPdfFragmentPage is double pdfFragmentPage &&
                    double.IsFinite(pdfFragmentPage) &&
                    pdfFragmentPage == Math.Truncate(pdfFragmentPage) &&
                    pdfFragmentPage is >= 1 and <= int.MaxValue &&
                    dict.TryGetValue("pdfFragmentX", out var rawPdfFragmentX) &&
                    rawPdfFragmentX is double pdfFragmentX &&
                    dict.TryGetValue("pdfFragmentY", out var rawPdfFragmentY) &&
                    rawPdfFragmentY is double pdfFragmentY &&
                    dict.TryGetValue("pdfFragmentWidth", out var rawPdfFragmentWidth) &&
                    rawPdfFragmentWidth is double pdfFragmentWidth &&
                    dict.TryGetValue("pdfFragmentHeight", out var rawPdfFragmentHeight) &&
                    rawPdfFragmentHeight is double pdfFragmentHeight)
                {
                    pdfFragment = new PdfFragmentSource(pdfFragmentPath, (int)pdfFragmentPage,
                        new Rect2D(pdfFragmentX, pdfFragmentY, pdfFragmentWidth, pdfFragmentHeight));
                }
                else
                {
                    // A path with any missing or malformed companion key throws; fields already
                    // reset above stay reset, and the batch still publishes its change on the way
                    // out.
                    throw new ArgumentException("Invalid PDF fragment properties.", nameof(dict));
                }
            }
            // The field is written directly so the ImagePath setter, which clears fragments, does
            // not run; the version advances only when the fragment differs.
            if (PdfFragment != pdfFragment)
            {
                Volatile.Write(ref _pdfFragment, pdfFragment);
                AdvanceResourceVersion();
            }
            // 新格式使用 `imagePath`，较早的格式使用 `sourcePath`；两个键都读取。
            var resourcePath = dict.TryGetValue("imagePath", out var rawImagePath) && rawImagePath is string imagePath
                ? imagePath
                : dict.TryGetValue("sourcePath", out var rawSourcePath) && rawSourcePath is string sourcePath
                    ? sourcePath
                    : null;
            // Writing the field directly keeps the fragment loaded just above; with no path key
            // the current path stays.
            if (resourcePath is not null && !string.Equals(_imagePath, resourcePath, StringComparison.Ordinal))
            {
                _imagePath = resourcePath;
                AdvanceResourceVersion();
            }
            // `autoplay` / `loop` 缺失或不是布尔值时默认开启。
            _autoplay = !dict.TryGetValue("autoplay", out var ap) || ap is not bool ||
                        (bool)ap;
            _loop = !dict.TryGetValue("loop", out var lp) || lp is not bool ||
                    (bool)lp;
            // Stretch and rotation go through their setters for clamping and wrapping, e.g. 2.9
            // truncates to 2 before the clamp.
            if (dict.TryGetValue("stretch", out var s) && s is double sd)
            { var i = (int)sd; Stretch = i; }
            _useNearestNeighbor = dict.TryGetValue("useNearestNeighbor", out var un) && un is bool actualUn && actualUn;
            if (dict.TryGetValue("rotation", out var r) && r is double rd) Rotation = rd;
            if (dict.TryGetValue("enableImageMap", out var em) && em is bool actualEm) _enableImageMap = actualEm;
            // Import accepts 1 to 20 in normal mode and 1e-6 to 1e6 in source-scale mode, the same
            // limits the MaxZoom setter uses.
            var zoomFloor = _imageMapUseSourceScale ? 0.000001 : 1.0;
            var zoomCeiling = _imageMapUseSourceScale ? 1_000_000.0 : 20.0;
            var minZoom = dict.TryGetValue("minZoom", out var min) && min is double actualMin && double.IsFinite(actualMin)
                ? Math.Clamp(actualMin, zoomFloor, zoomCeiling) : _minZoom;
            var maxZoom = dict.TryGetValue("maxZoom", out var max) && max is double actualMax && double.IsFinite(actualMax)
                ? Math.Clamp(actualMax, zoomFloor, zoomCeiling) : Math.Max(_maxZoom, minZoom);
            // An inverted pair is reordered: minZoom 30 and maxZoom 5 in normal mode clamp to 20
            // and 5, giving a minimum of 5 and a maximum of 20.
            _minZoom = Math.Min(minZoom, maxZoom);
            _maxZoom = Math.Max(minZoom, maxZoom);
            // Without a currentZoom key the reset value 1.0 is clamped into the imported range,
            // e.g. to 2 when the imported minimum is 2.
            if (dict.TryGetValue("currentZoom", out var zoom) && zoom is double actualZoom && double.IsFinite(actualZoom))
                _currentZoom = Math.Clamp(actualZoom, _minZoom, _maxZoom);
            else
                _currentZoom = Math.Clamp(_currentZoom, _minZoom, _maxZoom);
            // Non-finite offsets become 0; in source-scale mode both offsets are then clamped to 0
            // through 1.
            if (dict.TryGetValue("offsetX", out var offsetX) && offsetX is double actualOffsetX)
                _offsetX = double.IsFinite(actualOffsetX) ? actualOffsetX : 0.0;
            if (dict.TryGetValue("offsetY", out var offsetY) && offsetY is double actualOffsetY)
                _offsetY = double.IsFinite(actualOffsetY) ? actualOffsetY : 0.0;
            if (_imageMapUseSourceScale)
            {
                _offsetX = Math.Clamp(_offsetX, 0.0, 1.0);
                _offsetY = Math.Clamp(_offsetY, 0.0, 1.0);
            }
            // The page is truncated and negatives become 0; a non-finite value also becomes 0.
            if (dict.TryGetValue("pageNumber", out var page) && page is double actualPage)
                _pageNumber = double.IsFinite(actualPage) ? Math.Max(0, (int)actualPage) : 0;
            if (dict.TryGetValue("sourcePdfPath", out var spp) && spp is string sppStr) _sourcePdfPath = sppStr;
            if (dict.TryGetValue("pdfGroupId", out var pgi) && pgi is string pgiStr) _pdfGroupId = pgiStr;
            if (dict.TryGetValue("sourceDocumentPath", out var sdp) && sdp is string sdpStr) _sourceDocumentPath = sdpStr;
            if (dict.TryGetValue("documentGroupId", out var dgi) && dgi is string dgiStr) _documentGroupId = dgiStr;
            // A formula takes effect only if both a positive version and non-blank LaTeX arrive,
            // as IsFormula requires.
            if (dict.TryGetValue("formulaLatex", out var flatex) && flatex is string fs) _formulaLatex = fs;
            if (dict.TryGetValue("formulaVersion", out var fv) && fv is double fvd) _formulaVersion = Math.Max(0, (int)fvd);
            if (dict.TryGetValue("formulaColor", out var fc) && fc is string fcs) _formulaColor = fcs;
        }
    }

    /// <summary>
    /// 显式批量变更钩子：抑制期间 <see cref="Notify"/> 为空操作，离开作用
    /// 域时单次失效，杜绝 N 次字段赋值造成 N 次事件扇出。嵌套安全。
    /// </summary>
    public BatchScope BeginBatch()
    {
        // Every call must be paired with one Dispose of the returned scope; nested scopes only
        // count up and down, and the outermost one publishes.
        Interlocked.Increment(ref _suppressCount);
        return new BatchScope(this);
    }

    public readonly struct BatchScope : IDisposable
    {
        private readonly ImageProperties _p;
        public BatchScope(ImageProperties p) => _p = p;
        public void Dispose()
        {
            // A negative count means more disposals than BeginBatch calls; the counter is put back
            // to 0 and no event fires.
            var remaining = Interlocked.Decrement(ref _p._suppressCount);
            if (remaining < 0)
            {
                Interlocked.Exchange(ref _p._suppressCount, 0);
                return;
            }
            // Only the last open scope publishes, once for Changed and once for PropertyChanged,
            // however many fields changed or whether any did.
            if (remaining == 0)
            {
                ContentNotificationDispatch.Publish(_p.Changed);
                _p.PropertyChanged?.Invoke(_p, PropertyChangedCache.Empty);
            }
        }
    }
    private void Notify([CallerMemberName] string? propertyName = null)
    {
        if (Volatile.Read(ref _suppressCount) > 0) return;   // 批量抑制：折叠为单次失效
        ContentNotificationDispatch.Publish(Changed);
        // CallerMemberName fills in the calling setter's name, so explicit names are passed only
        // for other properties such as AbsoluteImagePath or CurrentZoom.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
