/*
 * Holds the options of the document import dialog for a PDF, PPTX or book source, loads a preview
 * bitmap of one page, and turns the options into a PdfImportSettings object. Each LoadPreviewAsync
 * call cancels the load before it through CancelPreview and registers its own linked cancellation
 * source. It fetches the page count only while none is known, then fetches the bitmap and keeps it
 * only if that load is still current. The computed properties have no backing fields, so each
 * setter raises change notifications for every property derived from it. Options are saved to and
 * restored from AppSettings under a key per document format. DocumentImportTargets pairs the open
 * presentation session with callbacks that create or discard a new one.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Models;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.DocumentImport.Books;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Disposable because it subscribes to the static CultureChanged event and owns the current preview
/// bitmap. FilePath, LoadPreviewAsync and Dispose all verify that they run on the UI thread.
/// </summary>
public sealed class DocumentImportSettingsViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Each constructor sets exactly one of these three sources. The loading code tries them in the
    /// order book, PDF, PPTX.
    /// </summary>
    private readonly IPdfImportService? _pdfImportService;
    private readonly IPptxImportService? _pptxImportService;
    private readonly BookImportSession? _book;
    /// <summary>
    /// Null means the user has not picked a size, so the getter falls back to a default.
    /// CreateSettings passes this raw nullable value rather than the fallback.
    /// </summary>
    private double? _containerSizePercent;
    private int _transitionSelection;
    /// <summary>
    /// Bumped by every LoadPreviewAsync call so that a load which is superseded during its own
    /// cancellation step can tell that it is stale.
    /// </summary>
    private long _previewGeneration;
    /// <summary>
    /// The cancellation source of the load in progress, or null when none is running.
    /// LoadPreviewAsync compares its own source with this field to learn whether it is still the
    /// current load.
    /// </summary>
    private CancellationTokenSource? _previewCancellation;
    private bool _disposed;
    private Bitmap? _previewImage;
    private bool _isLoadingPreview;
    private int _pageCount;
    /// <summary>
    /// One-based and clamped to 1..PageCount whenever it is changed through GoToPreviewPageAsync.
    /// </summary>
    private int _previewPage = 1;
    private int _firstPage = 1, _lastPage = 1;
    private string _previewError = "", _substitutedFonts = "";
    private PdfImportMode _importMode;
    private string _filePath = string.Empty;
    private PdfPagePosition _position;
    private Stretch _stretchMode = Stretch.Uniform;
    private bool _groupPages = true;
    private int _zIndex;
    private double _opacity = 1d;
    private int _dpi = 200;
    private Size2D _targetCanvasSize = new(1920d, 1080d);
    private string? _currentPresentationTitle;
    private DocumentImportDestination _destination = DocumentImportDestination.NewPresentation;
    private SlideInsertPosition _insertPosition;

    public double ContainerSizePercent
    {
        // With no explicit value, the default PdfPagePosition gives 100 percent and any other
        // position gives 50.
        get => _containerSizePercent ?? (Position == default ? 100d : 50d);
        set
        {
            if (!double.IsFinite(value))
                throw new ArgumentOutOfRangeException(nameof(value));

            // The value is clamped before it is stored, so 150 becomes 100 and 0.2 becomes 1.
            // Notifications fire only when the stored value actually changes.
            if (SetProperty(ref _containerSizePercent, Math.Clamp(value, 1d, 100d)))
            {
                OnPropertyChanged(nameof(PreviewContainerWidth));
                OnPropertyChanged(nameof(EditablePreviewBounds));
            }
        }
    }

    public int TransitionSelection
    {
        get => _transitionSelection;
        set
        {
            // The range 0..6 is enforced here. CreateSettings maps 0 to a null transition and 1..6
            // to transition types 0..5.
            if (value is < 0 or > 6)
                throw new ArgumentOutOfRangeException(nameof(value));

            SetProperty(ref _transitionSelection, value);
        }
    }

    /// <summary>
    /// For a 1920x1080 target the canvas width is 560, so 50 percent gives a container 280 wide.
    /// </summary>
    public double PreviewContainerWidth => PreviewCanvasWidth * ContainerSizePercent / 100d;

    /// <summary>
    /// A book source sets none of the service fields, so counts, previews and font substitutions
    /// all come from the session. The import mode starts as editable objects when the book supports
    /// them and as page images otherwise.
    /// </summary>
    internal DocumentImportSettingsViewModel(BookImportSession book)
    {
        _book = book;
        _importMode = book.SupportsEditableObjects ? PdfImportMode.EditableObjects : PdfImportMode.PageImages;
        _filePath = book.FilePath;
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
    }

    public bool IsBook => _book is not null;
    public bool SupportsEditableObjects => _book?.SupportsEditableObjects ?? true;
    public bool CanConfigureDpi => _book?.IsComic != true;
    /// <summary>
    /// PDF and PPTX sources can always import. A book needs a finished preview and a valid page
    /// range; for example, with 10 pages, FirstPage 3 and LastPage 12 give false.
    /// </summary>
    public bool CanImport => !IsBook || (!IsLoadingPreview && PageCount > 0 && PreviewImage is not null && FirstPage >= 1 && LastPage >= FirstPage && LastPage <= PageCount);
    public string PreviewError => _previewError;
    public bool HasFontSubstitutions => _substitutedFonts.Length != 0;
    /// <summary>
    /// Inserts the comma-separated list of substituted font names into the localized template.
    /// </summary>
    public string FontSubstitutionWarning => string.Format(CultureInfo.CurrentCulture, LocalizationManager.Instance.Get("DocumentImport_SubstitutedFonts"), _substitutedFonts);
    public int PreviewPage => _previewPage;
    /// <summary>
    /// Shows a dash until a page count is known.
    /// </summary>
    public string PreviewPageText => PageCount > 0 ? $"{PreviewPage} / {PageCount}" : "—";
    public int PageNumberMaximum => Math.Max(1, PageCount);
    public bool IsPageRangeVisible => PageCount > 0;
    public bool CanPreviewPrevious => !IsLoadingPreview && PreviewPage > 1;
    public bool CanPreviewNext => !IsLoadingPreview && PreviewPage < PageCount;

    /// <summary>
    /// The page range is not validated when it is set. Instead, CanImport is re-raised on every
    /// assignment and checks the range against PageCount.
    /// </summary>
    public int FirstPage { get => _firstPage; set { SetProperty(ref _firstPage, value); OnPropertyChanged(nameof(CanImport)); } }
    public int LastPage { get => _lastPage; set { SetProperty(ref _lastPage, value); OnPropertyChanged(nameof(CanImport)); } }

    /// <summary>
    /// Ignored while a load is running or after disposal, so repeated clicks do not queue up
    /// overlapping loads.
    /// </summary>
    public Task ChangePreviewPageAsync(int delta) => IsLoadingPreview || _disposed
        ? Task.CompletedTask
        : GoToPreviewPageAsync(_previewPage + delta);

    /// <summary>
    /// Clamps the request, so with 5 pages a request for page 7 shows page 5. Asking for the page
    /// already shown returns without reloading.
    /// </summary>
    public async Task GoToPreviewPageAsync(int page)
    {
        if (_disposed || PageCount <= 0)
            return;

        var target = Math.Clamp(page, 1, PageCount);
        if (_previewPage == target)
            return;

        // The field is updated before the load starts, so LoadPreviewAsync fetches the new page.
        // Because PageCount is already known, the count is not fetched again.
        _previewPage = target;
        OnPropertyChanged(nameof(PreviewPage));
        OnPropertyChanged(nameof(PreviewPageText));
        await LoadPreviewAsync().ConfigureAwait(true);
    }
    public Size2D TargetCanvasSize
    {
        get => _targetCanvasSize;
        set
        {
            // Non-finite or non-positive sizes are rejected because the preview aspect ratio
            // divides the width by the height.
            if (!double.IsFinite(value.Width) || !double.IsFinite(value.Height) ||
                value.Width <= 0d || value.Height <= 0d)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            if (!SetProperty(ref _targetCanvasSize, value))
                return;

            OnPropertyChanged(nameof(PreviewCanvasWidth));
            OnPropertyChanged(nameof(PreviewCanvasHeight));
            OnPropertyChanged(nameof(PreviewContainerWidth));
            OnPropertyChanged(nameof(EditablePreviewBounds));
        }
    }

    private double PreviewAspectRatio => TargetCanvasSize.Width / TargetCanvasSize.Height;
    /// <summary>
    /// The preview canvas fits the target aspect ratio inside a 560x315 box. A 1920x1080 target
    /// gives 560x315, and a 4:3 target gives min(560, 420) = 420 wide.
    /// </summary>
    public double PreviewCanvasWidth => Math.Min(560d, 315d * PreviewAspectRatio);
    public double PreviewCanvasHeight => Math.Min(315d, 560d / PreviewAspectRatio);
    public bool IsEditablePdfPreview => IsEditableObjectsMode;

    /// <summary>
    /// Computes where the page image lands inside the preview canvas, mirroring the chosen
    /// position, container width and stretch mode. Example: a 280-wide container at Left on a
    /// 560x315 canvas with a 612x792 page under Uniform gives scale min(0.4575, 0.3977) = 0.3977.
    /// The image is then 243.4x315 at left 18.3 and top 0.
    /// </summary>
    public Rect EditablePreviewBounds
    {
        get
        {
            if (PreviewImage is null)
                return default;

            var width = PreviewContainerWidth;
            var contentLeft = Position switch
            {
                PdfPagePosition.Left => 0d,
                PdfPagePosition.Right => PreviewCanvasWidth - width,
                _ => (PreviewCanvasWidth - width) / 2d
            };
            // UniformToFill takes the larger scale, so the image covers the container and may
            // overflow it. Every other stretch mode takes the smaller scale and is laid out as
            // Uniform.
            var scale = StretchMode == Stretch.UniformToFill
                ? Math.Max(width / PreviewImage.Size.Width,
                    PreviewCanvasHeight / PreviewImage.Size.Height)
                : Math.Min(width / PreviewImage.Size.Width,
                    PreviewCanvasHeight / PreviewImage.Size.Height);
            var imageWidth = PreviewImage.Size.Width * scale;
            var imageHeight = PreviewImage.Size.Height * scale;
            return new Rect(contentLeft + (width - imageWidth) / 2d,
                (PreviewCanvasHeight - imageHeight) / 2d, imageWidth, imageHeight);
        }
    }

    /// <summary>
    /// A PDF source; the service argument must not be null.
    /// </summary>
    public DocumentImportSettingsViewModel(IPdfImportService pdfImportService)
    {
        _pdfImportService = pdfImportService ?? throw new ArgumentNullException(nameof(pdfImportService));
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
    }

    /// <summary>
    /// A PPTX source; the service argument must not be null.
    /// </summary>
    public DocumentImportSettingsViewModel(IPptxImportService pptxImportService)
    {
        _pptxImportService = pptxImportService ?? throw new ArgumentNullException(nameof(pptxImportService));
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
    }

    public bool IsPptx => _pptxImportService is not null;
    /// <summary>
    /// For books this is the upper-cased file extension, with "DJV" mapped to "DJVU", so
    /// "book.epub" gives "EPUB". The value is both the preferences key and the argument of the
    /// dialog title.
    /// </summary>
    public string DocumentFormat => IsBook
        ? Path.GetExtension(_book!.FilePath).TrimStart('.').ToUpperInvariant() is "DJV" ? "DJVU" : Path.GetExtension(_book!.FilePath).TrimStart('.').ToUpperInvariant()
        : IsPptx ? "PPTX" : "PDF";
    public string DialogTitle => string.Format(
        CultureInfo.CurrentCulture,
        LocalizationManager.Instance.Get("DocumentImport_FormatTitle"),
        DocumentFormat);
    /// <summary>
    /// A missing or null entry leaves the current values. Stored enums are integers, so each is
    /// checked with Enum.IsDefined before it is applied. ImportMode is restored only when the
    /// source supports editable objects. Values go through the property setters, so Dpi and Opacity
    /// are clamped and notifications fire.
    /// </summary>
    internal void RestorePreferences(AppSettings settings)
    {
        if (!settings.DocumentImportPreferences.TryGetValue(DocumentFormat, out var p) || p is null) return;
        if (SupportsEditableObjects && Enum.IsDefined(typeof(PdfImportMode), p.ImportMode)) ImportMode = (PdfImportMode)p.ImportMode;
        if (Enum.IsDefined(typeof(Stretch), p.StretchMode)) StretchMode = (Stretch)p.StretchMode;
        if (Enum.IsDefined(typeof(PdfPagePosition), p.Position)) Position = (PdfPagePosition)p.Position;
        GroupPages = p.GroupPages; ZIndex = p.ZIndex; Opacity = double.IsFinite(p.Opacity) ? Math.Clamp(p.Opacity, 0d, 1d) : 1d; Dpi = p.Dpi;
        if (Enum.IsDefined(typeof(SlideInsertPosition), p.InsertPosition)) InsertPosition = (SlideInsertPosition)p.InsertPosition;
    }
    /// <summary>
    /// Replaces the stored entry for this format and saves at once. Container size, transition,
    /// page range and destination are not part of the stored record.
    /// </summary>
    internal AppSettingsSaveResult RememberPreferences(AppSettings settings)
    {
        settings.DocumentImportPreferences[DocumentFormat] = new((int)ImportMode, (int)StretchMode, (int)Position, GroupPages, ZIndex, Opacity, Dpi, (int)InsertPosition);
        return settings.SaveDurably();
    }
    public string ImagesModeText => LocalizationManager.Instance.Get(IsPptx ? "DocumentImport_SlideImages" : "DocumentImport_PageImages");
    public string ImagesModeHint => LocalizationManager.Instance.Get(IsBook ? "DocumentImport_BookImagesHint" : IsPptx ? "DocumentImport_PptxImagesHint" : "DocumentImport_PdfImagesHint");
    public string GroupPagesText => LocalizationManager.Instance.Get(IsPptx ? "DocumentImport_GroupSlides" : "DocumentImport_GroupPages");
    public string GroupPagesHint => LocalizationManager.Instance.Get(IsPptx ? "DocumentImport_GroupSlidesHint" : "DocumentImport_GroupPagesHint");

    public string? CurrentPresentationTitle => _currentPresentationTitle;
    public bool HasCurrentPresentation => _currentPresentationTitle is not null;
    /// <summary>
    /// Choosing CurrentPresentation throws unless a title was supplied first, so
    /// ConfigureDestination has to run before the destination can be switched to it.
    /// </summary>
    public DocumentImportDestination Destination { get => _destination;
        set { if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value));
            if (value == DocumentImportDestination.CurrentPresentation && !HasCurrentPresentation) throw new InvalidOperationException("No presentation is open to import into.");
            if (!SetProperty(ref _destination, value)) return; OnPropertyChanged(nameof(IsCurrentPresentationDestination)); OnPropertyChanged(nameof(DestinationHint)); } }
    public bool IsCurrentPresentationDestination => _destination == DocumentImportDestination.CurrentPresentation;
    public SlideInsertPosition InsertPosition { get => _insertPosition;
        set { if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value));
            SetProperty(ref _insertPosition, value); } }
    public string DestinationHint => IsCurrentPresentationDestination
        ? string.Format(CultureInfo.CurrentCulture, LocalizationManager.Instance.Get("DocumentImport_DestinationCurrentHint"), _currentPresentationTitle)
        : LocalizationManager.Instance.Get("DocumentImport_DestinationNewHint");
    /// <summary>
    /// Stores the title before assigning Destination, so the setter's check sees it. A null title
    /// forces NewPresentation whatever was preferred. The two closing notifications cover a title
    /// change where Destination itself stayed the same but the hint text, which contains the title,
    /// is now out of date.
    /// </summary>
    public void ConfigureDestination(string? currentPresentationTitle, DocumentImportDestination preferred)
    {
        if (!Enum.IsDefined(preferred)) throw new ArgumentOutOfRangeException(nameof(preferred));
        _currentPresentationTitle = currentPresentationTitle;
        OnPropertyChanged(nameof(CurrentPresentationTitle));
        OnPropertyChanged(nameof(HasCurrentPresentation));
        Destination = HasCurrentPresentation ? preferred : DocumentImportDestination.NewPresentation;
        OnPropertyChanged(nameof(IsCurrentPresentationDestination));
        OnPropertyChanged(nameof(DestinationHint));
    }

    /// <summary>
    /// Switching files resets the page count and the preview page. The next load therefore fetches
    /// a fresh count and sets LastPage to it.
    /// </summary>
    public string FilePath
    {
        get => _filePath;
        set
        {
            Dispatcher.UIThread.VerifyAccess();
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_filePath == value)
                return;

            // Clearing PreviewImage raises notifications whose handlers might start a new load.
            // The source captured here lets the setter cancel only the load that was running
            // before, not a newer one.
            var activeCancellation = _previewCancellation;
            _filePath = value;
            _pageCount = 0;
            _previewPage = 1;
            PreviewImage = null;
            if (ReferenceEquals(_previewCancellation, activeCancellation))
                CancelPreview();
            OnPropertyChanged(nameof(FilePath));
            OnPropertyChanged(nameof(PageCount));
            OnPropertyChanged(nameof(PageCountText));
            NotifyPageCountDerivedProperties();
            OnPropertyChanged(nameof(PreviewPage));
            OnPropertyChanged(nameof(PreviewPageText));
        }
    }

    /// <summary>
    /// The view model owns the bitmap. Assigning a different value disposes the previous one, so
    /// nothing may keep using a bitmap after it has been replaced.
    /// </summary>
    public Bitmap? PreviewImage
    {
        get => _previewImage;
        private set
        {
            var previous = _previewImage;
            if (!SetProperty(ref _previewImage, value))
                return;

            previous?.Dispose();
            OnPropertyChanged(nameof(HasNoPreview));
            OnPropertyChanged(nameof(EditablePreviewBounds));
            OnPropertyChanged(nameof(CanImport));
        }
    }
    /// <summary>
    /// CanImport and the paging flags are raised even when the value is unchanged, because they
    /// also depend on other state.
    /// </summary>
    public bool IsLoadingPreview
    {
        get => _isLoadingPreview;
        private set
        {
            if (SetProperty(ref _isLoadingPreview, value))
                OnPropertyChanged(nameof(HasNoPreview));
            OnPropertyChanged(nameof(CanImport));
            OnPropertyChanged(nameof(CanPreviewPrevious));
            OnPropertyChanged(nameof(CanPreviewNext));
        }
    }
    public bool HasNoPreview => !IsLoadingPreview && PreviewImage is null;

    /// <summary>
    /// NotifyPageCountDerivedProperties runs even when the count is unchanged, which keeps the
    /// range and paging flags current after a reload.
    /// </summary>
    public int PageCount
    {
        get => _pageCount;
        private set
        {
            if (SetProperty(ref _pageCount, value))
                OnPropertyChanged(nameof(PageCountText));
            NotifyPageCountDerivedProperties();
        }
    }
    private void NotifyPageCountDerivedProperties()
    {
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(PageNumberMaximum));
        OnPropertyChanged(nameof(IsPageRangeVisible));
        OnPropertyChanged(nameof(PreviewPageText));
        OnPropertyChanged(nameof(CanPreviewPrevious));
        OnPropertyChanged(nameof(CanPreviewNext));
    }
    public string PageCountText => PageCount > 0
        ? string.Format(CultureInfo.CurrentCulture, LocalizationManager.Instance.Get(IsPptx ? "DocumentImport_SlideCount" : "DocumentImport_PageCount"), PageCount)
        : "—";

    /// <summary>
    /// Sources without editable objects ignore any mode other than PageImages without raising an
    /// error.
    /// </summary>
    public PdfImportMode ImportMode
    {
        get => _importMode;
        set
        {
            if (!SupportsEditableObjects && value != PdfImportMode.PageImages)
                return;
            if (!SetProperty(ref _importMode, value))
                return;

            OnPropertyChanged(nameof(IsEditableObjectsMode));
            OnPropertyChanged(nameof(IsEditablePdfPreview));
            OnPropertyChanged(nameof(EditablePreviewBounds));
            OnPropertyChanged(nameof(IsPageImagesMode));
            OnPropertyChanged(nameof(CanConfigurePlacement));
            OnPropertyChanged(nameof(PreviewColumn));
            OnPropertyChanged(nameof(PreviewColumnSpan));
            OnPropertyChanged(nameof(PreviewCanvasWidth));
            OnPropertyChanged(nameof(PreviewCanvasHeight));
        }
    }

    public bool IsEditableObjectsMode => ImportMode == PdfImportMode.EditableObjects;
    public bool CanConfigurePlacement => true;
    public bool IsPageImagesMode => ImportMode == PdfImportMode.PageImages;

    public Stretch StretchMode
    {
        get => _stretchMode;
        set
        {
            if (SetProperty(ref _stretchMode, value))
                OnPropertyChanged(nameof(EditablePreviewBounds));
        }
    }

    public PdfPagePosition Position
    {
        get => _position;
        set
        {
            if (SetProperty(ref _position, value))
            {
                OnPropertyChanged(nameof(PreviewHorizontalAlignment));
                OnPropertyChanged(nameof(PreviewVerticalAlignment));
                OnPropertyChanged(nameof(PreviewColumnSpan));
                OnPropertyChanged(nameof(PreviewColumn));
                OnPropertyChanged(nameof(ContainerSizePercent));
                OnPropertyChanged(nameof(PreviewContainerWidth));
                OnPropertyChanged(nameof(EditablePreviewBounds));
            }
        }
    }

    public HorizontalAlignment PreviewHorizontalAlignment => Position switch
    {
        PdfPagePosition.Left => HorizontalAlignment.Left,
        PdfPagePosition.Right => HorizontalAlignment.Right,
        _ => HorizontalAlignment.Center
    };

    public VerticalAlignment PreviewVerticalAlignment => VerticalAlignment.Center;
    public int PreviewColumnSpan => Position switch
    {
        PdfPagePosition.Left => 1,
        PdfPagePosition.Right => 1,
        _ => 2
    };

    public int PreviewColumn => Position switch
    {
        PdfPagePosition.Right => 1,
        _ => 0
    };

    public bool GroupPages
    {
        get => _groupPages;
        set => SetProperty(ref _groupPages, value);
    }

    public int ZIndex
    {
        get => _zIndex;
        set => SetProperty(ref _zIndex, value);
    }

    /// <summary>
    /// Non-finite input becomes 1, and other values are clamped to 0..1, so 1.5 is stored as 1.
    /// </summary>
    public double Opacity
    {
        get => _opacity;
        set
        {
            if (SetProperty(ref _opacity, double.IsFinite(value)
                ? Math.Clamp(value, 0d, 1d)
                : 1d))
            {
                OnPropertyChanged(nameof(OpacityPercent));
            }
        }
    }

    public int OpacityPercent
    {
        // Truncates toward zero, so an opacity of 0.555 reads as 55.
        get => (int)(Opacity * 100d);
        // A value of 150 becomes 1.5, which the Opacity setter clamps to 1.
        set => Opacity = value / 100d;
    }

    public int Dpi
    {
        get => _dpi;
        // Clamped to 96..300, so 600 is stored as 300 and 0 as 96.
        set => SetProperty(ref _dpi, Math.Clamp(value, 96, 300));
    }

    /// <summary>
    /// A snapshot of the current options. TransitionSelection 0 maps to a null transition and 3
    /// maps to type 2.
    /// </summary>
    public PdfImportSettings CreateSettings() => new()
    {
        ImportMode = ImportMode,
        TargetCanvasSize = TargetCanvasSize,
        StretchMode = StretchMode,
        Position = Position,
        ContainerSizePercent = _containerSizePercent,
        TransitionType = TransitionSelection == 0 ? null : TransitionSelection - 1,
        GroupPages = GroupPages,
        ZIndex = ZIndex,
        Opacity = Opacity,
        Dpi = Dpi,
        FirstPage = FirstPage,
        LastPage = LastPage,
        Destination = Destination,
        InsertPosition = InsertPosition
    };
    /// <summary>
    /// Loads the page count if it is unknown, the font substitutions for books, and the bitmap for
    /// PreviewPage. The caller's token is linked with a source that CancelPreview can cancel.
    /// Cancellation ends quietly. Other failures are logged and shown in PreviewError only if this
    /// load is still current.
    /// </summary>
    public async Task LoadPreviewAsync(CancellationToken cancellationToken = default)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_disposed)
            return;

        // CancelPreview can raise notifications whose handlers start another load. Rechecking the
        // generation afterwards lets only the newest call continue.
        var generation = unchecked(++_previewGeneration);
        CancelPreview();
        if (_disposed || generation != _previewGeneration)
            return;

        // The linked source is disposed when the method exits, and it is published in the field so
        // that a later load or FilePath can cancel it.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _previewCancellation = cancellation;
        var token = cancellation.Token;
        var path = FilePath;
        try
        {
            // Clears the previous preview and error before the spinner starts, so stale results
            // never sit beside a new load.
            PreviewImage = null;
            SetProperty(ref _previewError, "", nameof(PreviewError));
            token.ThrowIfCancellationRequested();
            if (_disposed)
                return;
            IsLoadingPreview = true;
            token.ThrowIfCancellationRequested();
            // A blank path ends with no preview and no error, and the finally block turns the
            // spinner off.
            if (string.IsNullOrWhiteSpace(path))
                return;

            // The count is fetched only while PageCount is 0. The service calls take no token, so
            // WaitAsync(token) stops the waiting without stopping the underlying work.
            var count = PageCount > 0 ? PageCount : await (_book?.GetPageCountAsync(token) ?? _pdfImportService?.GetPageCountAsync(path) ?? _pptxImportService!.GetSlideCountAsync(path)).WaitAsync(token);
            token.ThrowIfCancellationRequested();
            if (_disposed)
                return;
            // LastPage is set to the whole document only on the first count, so a page range the
            // user set survives page changes.
            var isInitialLoad = PageCount == 0;
            PageCount = count;
            if (isInitialLoad) LastPage = count;
            // Only book sources report substituted fonts, and the names are joined with ", " for
            // the warning text.
            if (_book is not null)
            {
                var substitutions = await _book.GetSubstitutedFontsAsync(token);
                _substitutedFonts = string.Join(", ", substitutions);
                token.ThrowIfCancellationRequested();
                if (_disposed)
                    return;
                OnPropertyChanged(nameof(HasFontSubstitutions));
                OnPropertyChanged(nameof(FontSubstitutionWarning));
            }
            // A document with no pages leaves the preview empty without raising an error.
            if (count <= 0)
                return;
            var previewTask = _book?.GetPreviewAsync(PreviewPage, token) ?? _pdfImportService?.GetPagePreviewAsync(path, PreviewPage, cancellationToken: token) ?? _pptxImportService!.GetSlidePreviewAsync(path, PreviewPage, cancellationToken: token);
            Bitmap? preview;
            try
            {
                // If cancellation ends the wait, the preview task can still produce a bitmap
                // later. DisposeLatePreviewAsync waits for that result and disposes it, and the
                // rethrow lets the outer handler end the load quietly.
                preview = await previewTask.WaitAsync(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                _ = DisposeLatePreviewAsync(previewTask);
                throw;
            }
            // A bitmap that arrives after disposal or cancellation is disposed instead of
            // installed.
            if (_disposed || token.IsCancellationRequested)
            {
                preview?.Dispose();
                return;
            }
            PreviewImage = preview;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The message is shown only while this load is current, so a superseded load cannot
            // overwrite the state of its replacement.
            DiagnosticsLogger.Error("DocumentImportPreview", ex);
            if (!_disposed && !token.IsCancellationRequested)
                SetProperty(ref _previewError, ex.Message, nameof(PreviewError));
        }
        finally
        {
            // Only the load whose source is still registered clears the field and the spinner. A
            // superseded load leaves its replacement's state untouched.
            if (ReferenceEquals(_previewCancellation, cancellation))
            {
                _previewCancellation = null;
                if (!_disposed)
                    IsLoadingPreview = false;
            }
        }
    }

    /// <summary>
    /// Run without being awaited; ConfigureAwait(false) fits because it touches no view state. The
    /// using disposes the late bitmap, or does nothing if it is null. Cancellation of the task
    /// itself is ignored, and any other failure is only logged.
    /// </summary>
    private static async Task DisposeLatePreviewAsync(Task<Bitmap?> previewTask)
    {
        try
        {
            using var preview = await previewTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (previewTask.IsCanceled)
        {
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("DocumentImportPreviewCleanup", ex);
        }
    }

    /// <summary>
    /// Does nothing when no load is running. Otherwise it cancels and disposes that load's source,
    /// and it logs any failure from Cancel only after cleanup has finished.
    /// </summary>
    private void CancelPreview()
    {
        var cancellation = _previewCancellation;
        if (cancellation is null)
            return;
        // The field is cleared before Cancel runs callbacks, so the canceled load's finally block
        // sees that it is no longer current.
        _previewCancellation = null;

        Exception? cancelException = null;
        try
        {
            cancellation.Cancel();
        }
        catch (Exception ex)
        {
            cancelException = ex;
        }
        finally
        {
            cancellation.Dispose();
            // A stale generation must not reset the spinner for its replacement load.
            if (!_disposed && _previewCancellation is null)
                IsLoadingPreview = false;
        }
        if (cancelException is not null)
            DiagnosticsLogger.Error("DocumentImportPreviewCancellation", cancelException);
    }

    /// <summary>
    /// Re-raises every property built from localized strings so bound text follows a change of
    /// language.
    /// </summary>
    private void OnCultureChanged()
    {
        OnPropertyChanged(nameof(DialogTitle));
        OnPropertyChanged(nameof(ImagesModeText));
        OnPropertyChanged(nameof(ImagesModeHint));
        OnPropertyChanged(nameof(GroupPagesText));
        OnPropertyChanged(nameof(GroupPagesHint));
        OnPropertyChanged(nameof(PageCountText));
        OnPropertyChanged(nameof(FontSubstitutionWarning));
        OnPropertyChanged(nameof(DestinationHint));
    }

    /// <summary>
    /// Sets the flag first, so any load that resumes later sees it and exits without touching
    /// state. It then unsubscribes from the culture event, cancels any load and releases the
    /// bitmap. Calling it again does nothing.
    /// </summary>
    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_disposed)
            return;
        _disposed = true;
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        CancelPreview();
        PreviewImage = null;
        IsLoadingPreview = false;
    }

    protected override void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // A null property name is replaced by an empty string before the notification is passed
        // on.
        OnPropertyChangedSafely(propertyName ?? string.Empty);
    }
}

/// <summary>
/// Pairs the open presentation session, if any, with callbacks that create a new presentation or
/// discard one. As in ConfigureDestination, the preferred destination falls back to NewPresentation
/// when no session is open.
/// </summary>
internal sealed class DocumentImportTargets
{
    private readonly Func<Task<PresentationDocumentSession>> _createNewAsync;
    private readonly Func<PresentationDocumentSession, Task> _discardNewAsync;
    public DocumentImportTargets(PresentationDocumentSession? current, Func<Task<PresentationDocumentSession>> createNewAsync, Func<PresentationDocumentSession, Task> discardNewAsync, DocumentImportDestination preferred)
    {
        if (!Enum.IsDefined(preferred)) throw new ArgumentOutOfRangeException(nameof(preferred));
        Current = current;
        _createNewAsync = createNewAsync ?? throw new ArgumentNullException(nameof(createNewAsync));
        _discardNewAsync = discardNewAsync ?? throw new ArgumentNullException(nameof(discardNewAsync));
        Preferred = current is null ? DocumentImportDestination.NewPresentation : preferred;
    }
    public PresentationDocumentSession? Current { get; }
    public DocumentImportDestination Preferred { get; }
    public Task<PresentationDocumentSession> CreateNewAsync() => _createNewAsync();
    /// <summary>
    /// A null session is rejected before the discard callback is invoked.
    /// </summary>
    public Task DiscardNewAsync(PresentationDocumentSession document) { ArgumentNullException.ThrowIfNull(document); return _discardNewAsync(document); }
}
