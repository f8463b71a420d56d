/*
 * Builds the card control that shows one slide in the slide list, and declares the constants and
 * state fields for thumbnail reveal timing, selection and drag reordering. The card is a
 * StackPanel root that carries a right-click menu and wraps a styled border, a clipping border and
 * a layered Panel. That Panel stacks the thumbnail, a loading spinner, three badges and a
 * selection overlay. Each menu item takes its header from a dynamic resource, and most bind their
 * command through the panel's own DataContext.Project, so commands do not depend on the card's
 * item DataContext. The thumbnail and the badges are registered by fixed names in the caller's
 * name scope, so each card needs a scope of its own.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace CallaVia.Studio.Controls.Layout;

/// <summary>
/// スライド一覧パネル。プレゼンテーション概念の Studio 実装。
/// <para>空白スペース右クリックでスライド一覧メニューを表示する。</para>
/// </summary>
public partial class SlidesPanel : ServiceUserControl
{
    // ========================================================================
    // Studio 固有の定数。
    // ========================================================================
    /// <summary>ソースサイズ未取得時に使用する標準アスペクト比（16:9）。</summary>
    private const double DefaultThumbnailAspectRatio = 16.0 / 9.0;
    /// <summary>α値（0.0〜1.0）のスライドに適用する不透明度。</summary>
    private const double HiddenOpacity = 0.55;

    /// <summary>ドロップオーバー時のバー幅（px）。</summary>
    private const double DropBarWidth = 4;
    /// <summary>サムネイルのバックグラウンド描画を完了した直後だけ使う短い保護。</summary>
    private static readonly TimeSpan ThumbnailReadyOverlayDelay = TimeSpan.FromMilliseconds(200);
    /// <summary>元量子化直後の全面 readback 保護は軽減するが、差分描画が成功した後も短い保護期間を残す。</summary>
    private static readonly TimeSpan DirtyThumbnailReadyOverlayDelay = TimeSpan.FromMilliseconds(50);
    /// <summary>Present 打ち切り・レンダラー再構築の検証中だけ元量子化を残す互換経路の保護。</summary>
    private static readonly TimeSpan DirtyKeyframeReadyOverlayDelay = TimeSpan.FromMilliseconds(120);
    /// <summary>旧読み込みスピナーは廃止したため、互換のためにゼロを維持する。</summary>
    private static readonly TimeSpan LoadingSpinnerShowDelay = TimeSpan.Zero;
    /// <summary>サムネイルのアスペクト比。Scene ルートサイズを参照して動的更新する。</summary>
    private double _thumbnailAspectRatio = DefaultThumbnailAspectRatio;
    /// <summary>現在実行したサムネイル表示の世代。古い Render/Readback 完了で新しいプレビューを隠さないために使用。</summary>
    private int _thumbnailDisplaySessionId;
    private DispatcherTimer? _thumbnailReadyRevealTimer;
    private Uri? _pendingThumbnailPreviewUri;
    private bool _pendingThumbnailPreviewHidesSpinner;
    private int _thumbnailPreviewRevealSequence;

    // ========================================================================
    // スライド選択・複数選択
    // ========================================================================

    /// <summary>
    /// 選択順序リスト。タイムラインのルーラーのスタイルFunctionと
    /// 同じ事項で、先頭が「最初に選択」、末尾が「最後に選択」を表す。
    /// </summary>
    private readonly List<CallaVia.Studio.Domain.Project.Scene> _selectionOrder = [];
    /// <summary>
    /// 最後に選択されたスライド。末尾のシフト選択（範囲選択）の起点に使用。
    /// </summary>
    private CallaVia.Studio.Domain.Project.Scene? _lastClickedSlide;

    /// <summary>
    /// スライドクリック時の短いフィードバック表示中の印を ClearSelection から守る期限。
    /// 空き領域クリックや DataContext 通知でも瞬間消失しないように保持する。
    /// </summary>
    private static readonly TimeSpan ClickFeedbackBadgeTtl = TimeSpan.FromMilliseconds(180);
    private CallaVia.Studio.Domain.Project.Scene? _clickFeedbackSlide;
    private DateTime _clickFeedbackExpiresAtUtc;

    // ========================================================================
    // ドラッグ並び替え（19.42 / 20.42）
    // ========================================================================

    /// <summary>ドラッグ時に挿入先を示すドロップインジケータ。</summary>
    private readonly Border? _dropIndicator;
    /// <summary>ドロップオーバーハイライトを適用中のカード。</summary>
    private Border? _dropHighlightCard;
    /// <summary>ドロップオーバーハイライトの元エフェクト。</summary>
    private BoxShadow? _dropHighlightOriginalEffect;
    /// <summary>ドロップオーバーハイライトの元枠線の太さ。</summary>
    private Thickness _dropHighlightOriginalBorderThickness;
    /// <summary>ドロップオーバーハイライトの元枠線の色。</summary>
    private IBrush? _dropHighlightOriginalBorderBrush;
    /// <summary>ドロップオーバーハイライトの元背景色。</summary>
    private IBrush? _dropHighlightOriginalBackground;
    /// <summary>ドラッグ中のポインタ座標。</summary>
    private Point _lastDragPoint;

    /// <summary>
    /// ドラッグ並び替えを開始したカード。
    /// </summary>
    private Border? _dragStartCard;
    /// <summary>
    /// ドラッグ開始からカーソル移動まで静止していたカード。
    /// </summary>
    private Border? _dragOriginCard;
    /// <summary>
    /// ドラッグゴーストとして記録されたサムネイル画像（DragDrop用）。
    /// </summary>
    private Image? _dragGhostImage;
    /// <summary>
    /// ドラッグ中フラグ。マウスダウン後にドロップ完了で false にリセット。
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// ドラッグ時のドロップ先インデックス。プロパティ移動計算用。
    /// </summary>
    private int _dropTargetIndex = -1;

    /// <summary>
    /// ドラッグ完了後のゴーストアイコン投影用 Border。
    /// ドロップ完了後にフェードアウトして後で DataContext に基づいて再生成する。
    /// </summary>
    private Border? _activeDragGhostBorder;
    /// <summary>
    /// ドラッグ開始源となったインデックスの DataContext 保護参照。
    /// ドラッグ中にカードが参照を失うと ghost 生成できないため保持する。
    /// </summary>
    private int _activeDragSourceIndex = -1;
    /// <summary>
    /// ドラッグ完了直後の settle 処理。期限切れ後に孤児ゴーストを片付ける。
    /// </summary>
    private DispatcherTimer? _dragReleaseSettleTimer;

    // ========================================================================
    // スライドカード（項目テンプレート）
    // ========================================================================

    /// <summary>パネルの DataContext 上でスライド操作コマンドを公開するプロパティへのパス。</summary>
    private const string SlideCommandsPath = "DataContext.Project";
    /// <summary>スピーカーガイド表示設定へのパス。</summary>
    private const string ShowSpeakerGuidePath = "DataContext.SpeakerGuide.IsVisible";
    /// <summary>カード項目の要素数表示へのパス。</summary>
    private const string ElementCountPath = "Elements.Length";
    /// <summary>カード項目のタイトル表示へのパス。</summary>
    private const string SlideTitlePath = "Metadata.Title";

    /// <summary>
    /// スライド一覧の 1 項目分のカードを構築する。
    /// カード上の右クリックでスライド操作メニューを表示する。
    /// </summary>
    private Control BuildSlideCard(INameScope nameScope)
    {
        // The menu is attached to this outer root rather than the inner card, so a right-click
        // anywhere on the item opens it.
        var root = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // Items appear in the order they are added, and separators group them as edit, rename,
        // move, insert and export.
        var menu = new ContextMenu();
        root.ContextMenu = menu;
        menu.Items.Add(CreateCommandMenuItem("SlideMenuDuplicate", "DuplicateSlideCommand"));
        menu.Items.Add(CreateCommandMenuItem("SlideMenuCopy", "CopySlideCommand"));
        menu.Items.Add(CreateCommandMenuItem("SlideMenuPaste", "PasteSlideCommand"));
        menu.Items.Add(CreateCommandMenuItem("ClearSlide", "ClearCurrentSlideCommand"));
        // This binds the same command as the ClearSlide item but sets CommandParameter to true,
        // while the plain item leaves it null, so the command receives true only from this entry.
        var clearAllItem = CreateCommandMenuItem("SlideMenuClearAll", "ClearCurrentSlideCommand");
        clearAllItem.CommandParameter = true;
        menu.Items.Add(clearAllItem);
        menu.Items.Add(CreateCommandMenuItem("SlideMenuDeleteCurrent", "DeleteSlideCommand"));
        menu.Items.Add(CreateCommandMenuItem("SlideMenuDeleteSelected", "DeleteSelectedSlidesCommand"));
        menu.Items.Add(new Separator());
        // Rename and export are wired as Click handlers on the panel instead of bound commands, so
        // they do not go through SlideCommandsPath.
        var renameItem = CreateMenuItem("SlideMenuRename");
        renameItem.Click += OnRenameSlideClick;
        menu.Items.Add(renameItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateCommandMenuItem("SlideMenuMoveUp", "MoveSlideUpCommand"));
        menu.Items.Add(CreateCommandMenuItem("SlideMenuMoveDown", "MoveSlideDownCommand"));
        menu.Items.Add(CreateCommandMenuItem("SlideMenuMoveToStart", "MoveSlideToStartCommand"));
        menu.Items.Add(CreateCommandMenuItem("SlideMenuMoveToEnd", "MoveSlideToEndCommand"));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateCommandMenuItem("SlideMenuNewBefore", "InsertSlideBeforeCommand"));
        menu.Items.Add(CreateCommandMenuItem("SlideMenuNewAfter", "InsertSlideAfterCommand"));
        menu.Items.Add(new Separator());
        var exportItem = CreateMenuItem("SlideMenuExportImage");
        exportItem.Click += OnExportSlideImage;
        menu.Items.Add(exportItem);

        // The nesting is root, then card, then thumbnailClip, then layers, and the slide-card and
        // slide-thumbnail-clip classes let styles target each level.
        var card = new Border();
        card.Classes.Add("slide-card");
        root.Children.Add(card);

        var thumbnailClip = new Border();
        thumbnailClip.Classes.Add("slide-thumbnail-clip");
        card.Child = thumbnailClip;

        // A Panel draws its children in the order they are added, so later layers (spinner,
        // badges, then the overlay last) sit on top of the thumbnail.
        var layers = new Panel();
        thumbnailClip.Child = layers;

        // サムネイル本体
        var thumbnail = new SlideThumbnailPresenter { Name = "Thumbnail" };
        // The registered name must match the Name set above, so that a lookup by "Thumbnail" in
        // this card's scope returns this presenter.
        nameScope.Register("Thumbnail", thumbnail);
        // Source = this makes the path resolve against the panel's
        // DataContext.SpeakerGuide.IsVisible instead of the slide item bound to the card.
        thumbnail.Bind(SlideThumbnailPresenter.ShowSpeakerGuideProperty, new Binding(ShowSpeakerGuidePath) { Source = this });
        layers.Children.Add(thumbnail);

        // 読み込み中スピナー
        var spinner = new SlideLoadingSpinner();
        // The spinner's visibility follows the thumbnail's IsLoading value through an observable,
        // so no separate flag has to be kept in step.
        spinner.Bind(Visual.IsVisibleProperty, thumbnail.GetObservable(SlideThumbnailPresenter.IsLoadingProperty));
        layers.Children.Add(spinner);

        // 左上: スライド番号
        var numberBadge = CreateBadge("SlideNumberBadge", HorizontalAlignment.Left, VerticalAlignment.Top, new CornerRadius(0, 0, 3, 0), nameScope);
        // The number badge gets no binding here and relies on the DataContext it inherits from the
        // card.
        numberBadge.Child = new SlideNumberBadge { FontSize = 9 };
        layers.Children.Add(numberBadge);

        // 右上: 要素数
        var elementCountBadge = CreateBadge("ElementCountBadge", HorizontalAlignment.Right, VerticalAlignment.Top, new CornerRadius(0, 0, 0, 3), nameScope);
        var elementCountText = new TextBlock { FontSize = 9 };
        // This binding has no Source, so it resolves against the card's item, for example an item
        // whose Elements array holds 3 entries shows "3".
        elementCountText.Bind(TextBlock.TextProperty, new Binding(ElementCountPath));
        elementCountBadge.Child = elementCountText;
        layers.Children.Add(elementCountBadge);

        // 下端: タイトル（空のときは非表示）
        var titleBadge = CreateBadge("SlideTitleBadge", HorizontalAlignment.Stretch, VerticalAlignment.Bottom, new CornerRadius(0), nameScope);
        // IsNotNullOrEmpty turns a null or "" title into false, which hides the whole badge,
        // background included, not just the text.
        titleBadge.Bind(Visual.IsVisibleProperty, new Binding(SlideTitlePath) { Converter = StringConverters.IsNotNullOrEmpty });
        var titleText = new TextBlock
        {
            FontSize = 9,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = TextAlignment.Center,
        };
        // This is the same path as the visibility binding above, so the text and the badge's
        // visibility always follow the same value.
        titleText.Bind(TextBlock.TextProperty, new Binding(SlideTitlePath));
        titleBadge.Child = titleText;
        layers.Children.Add(titleBadge);

        // 選択オーバーレイ
        var selectionOverlay = new Border
        {
            Opacity = 0.25,
            IsHitTestVisible = false,
        };
        // The overlay is drawn on top at 25% opacity and ignores hit testing, so pointer input
        // passes through to the card below.
        selectionOverlay.Classes.Add("slide-selection-overlay");
        // A resource observable keeps the tint in step with the PrimaryColor resource if that
        // resource changes later, which a one-time lookup would not.
        selectionOverlay.Bind(Border.BackgroundProperty, selectionOverlay.GetResourceObservable("PrimaryColor"));
        layers.Children.Add(selectionOverlay);

        return root;
    }

    /// <summary>ヘッダーを動的リソースから取得するメニュー項目を作成する。</summary>
    private static MenuItem CreateMenuItem(string headerResourceKey)
    {
        // The header is bound to the resource rather than read once, so menu text updates whenever
        // the value under headerResourceKey changes.
        var item = new MenuItem();
        item.Bind(MenuItem.HeaderProperty, item.GetResourceObservable(headerResourceKey));
        return item;
    }

    /// <summary>パネルの DataContext 上のコマンドに結び付けたメニュー項目を作成する。</summary>
    private MenuItem CreateCommandMenuItem(string headerResourceKey, string commandName)
    {
        var item = CreateMenuItem(headerResourceKey);
        // For commandName "DeleteSlideCommand" the path becomes
        // "DataContext.Project.DeleteSlideCommand", and it is read from this panel, not from the
        // menu's own context.
        item.Bind(MenuItem.CommandProperty, new Binding($"{SlideCommandsPath}.{commandName}") { Source = this });
        return item;
    }

    /// <summary>サムネイル上に重ねるバッジ枠を作成し、名前を登録する。</summary>
    private static Border CreateBadge(
        string name,
        HorizontalAlignment horizontalAlignment,
        VerticalAlignment verticalAlignment,
        CornerRadius cornerRadius,
        INameScope nameScope)
    {
        // Badges ignore hit testing so that clicks and drags on them reach the card underneath,
        // and the 4/1 padding keeps the small text off the edges.
        var badge = new Border
        {
            Name = name,
            HorizontalAlignment = horizontalAlignment,
            VerticalAlignment = verticalAlignment,
            Margin = new Thickness(0),
            Padding = new Thickness(4, 1, 4, 1),
            CornerRadius = cornerRadius,
            IsHitTestVisible = false,
        };
        badge.Classes.Add("slide-badge");
        // The Name property and the scope entry use the same string, so callers can find a badge
        // either way.
        nameScope.Register(name, badge);
        return badge;
    }
}
