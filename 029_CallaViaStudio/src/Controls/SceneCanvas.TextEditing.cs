/*
 * Runs in-place text editing on the canvas and tracks which elements are selected and which
 * interactive browser or media element owns the controls overlay. StartTextEditingCore accepts a
 * text element, or an arrow or line whose callout has a sized label. It builds a plain TextBox, or
 * a RichTextBox when a rich-text draft session exists, and places it over the element in the
 * adorner layer with focus, key, layout and property handlers attached. StopTextEditing removes
 * that wiring again, and either commits, writes the edited text back, or rolls it back.
 * TryCommitTextEditor wraps it and reports failures. Editing state is kept in the shared _editing*
 * fields, and starting a session without a draft first commits the editor that is already open.
 * The browser and media regions make a focused element active only while it shows interactive
 * controls, and raise a change event when the active element changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Media.TextFormatting;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CallaVia.Studio.Controls.SceneCanvasHelpers;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Interfaces;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Localization;
using TextAlignment = Avalonia.Media.TextAlignment;

namespace CallaVia.Studio.Controls
{
    public sealed partial class SceneCanvas : Control
    {
        #region Elements
        /// <summary>
        /// Opens an editor for a text element or for one callout label of an arrow or line. An
        /// anchor of None means the anchor is chosen automatically. existingDraft supplies a
        /// rich-text session to attach instead of beginning a new one, and takeFocus decides
        /// whether keyboard focus moves into the editor once it is shown.
        /// </summary>
        private void StartTextEditingCore(CallaVia.Studio.Domain.Elements.SceneElement element, GeometricCalloutAnchor calloutAnchor, RichTextDraftSession? existingDraft, bool takeFocus)
        {
            bool isTextElement = element.Type is CallaVia.Studio.Domain.Elements.ElementType.Text;
            bool isStyledGeometricElement = element.Type is
                CallaVia.Studio.Domain.Elements.ElementType.Arrow or CallaVia.Studio.Domain.Elements.ElementType.Line;
            GeometricProperties? calloutProperties = isStyledGeometricElement ?
                element.Properties as GeometricProperties : null;
            // With no anchor requested, an element with an end callout edits the end label and any
            // other callout edits the start label.
            if (calloutAnchor == GeometricCalloutAnchor.None &&
                calloutProperties?.HasCallout == true)
            {
                calloutAnchor = calloutProperties.HasEndCallout
                    ? GeometricCalloutAnchor.End
                    : GeometricCalloutAnchor.Start;
            }
            // Anchor None, or a non-geometric element, gives default bounds with zero size, which
            // makes isCallout false below.
            Rect2D calloutBounds = calloutAnchor == GeometricCalloutAnchor.Start
                ? calloutProperties?.StartCalloutTextBounds ?? default
                : calloutAnchor == GeometricCalloutAnchor.End
                    ? calloutProperties?.EndCalloutTextBounds ?? default
                    : default;
            // A callout is editable only when its label bounds have positive width and height, so
            // a zero-sized label is skipped just like a plain shape.
            bool isCallout = calloutProperties?.HasCallout == true &&
                calloutBounds.Width > 0d && calloutBounds.Height > 0d;
            if (!isTextElement && !isCallout)
                return;

            // Without a draft, any editor already open is committed first. If that commit throws,
            // the failure has already been reported and no new editor opens. With a draft, the
            // open editor is left alone.
            if (existingDraft is null && !TryCommitTextEditor())
                return;
            // The editor is hosted in the adorner layer, so nothing opens while this control has
            // none.
            AdornerLayer? layer = AdornerLayer.GetAdornerLayer(this);
            if (layer is null)
                return;

            TextProperties? textProperties = isTextElement
                ? element.GetProperties<TextProperties>() : null;
            // Text flagged as needing a replacement font is refused with a warning, before any
            // draft is begun.
            if (textProperties?.RequiresReplacementFont == true)
            {
                DiagnosticsLogger.Warn(
                    "TextEditing",
                    "PDF text requires a replacement font before editing.");
                return;
            }
            try
            {
                // The flag covers only the coordinator's Begin call, and the finally clears it
                // even when Begin throws. Drafts are begun only for text elements, so callouts
                // always take the plain TextBox path.
                _creatingTextEditor = true;
                _editingDraft = existingDraft ?? (isTextElement ?
                    _textEditingCoordinator?.Begin(element, _scene) : null);
            }
            catch (Exception error)
            {
                // A failure to begin a draft is shown with the same notification as a failed
                // commit, and no editor is created.
                ReportTextCommitFailure(error);
                return;
            }
            finally
            {
                _creatingTextEditor = false;
            }
            // The draft's properties, when present, take precedence so the editor reflects the
            // draft copy rather than the element's own.
            textProperties = _editingDraft?.Properties ?? textProperties;
            Rect2D bounds = isTextElement ? element.Bounds : calloutBounds;
            string text = isTextElement
                ? textProperties!.Text
                : calloutAnchor == GeometricCalloutAnchor.Start
                    ? calloutProperties!.StartCalloutText
                    : calloutProperties!.EndCalloutText;
            // A text element with a non-positive size falls back to 24, while a callout uses its
            // CalloutFontSize as stored.
            double fontSize = isTextElement
                ? textProperties!.FontSize > 0f ? textProperties.FontSize : 24f
                : calloutProperties!.CalloutFontSize;
            // NaN leaves the TextBox's default line spacing, and a NaN ascent turns off the
            // baseline alignment done in OnEditingTextLayoutUpdated.
            double lineHeight = double.NaN;
            _editingAscent = double.NaN;

            if (textProperties is not null)
            {
                // A throwaway renderer lays out the draft, or the element itself, with a default
                // render context. Its editor bounds are always used, and its effective size, line
                // height and ascent replace the values above only when positive. The using
                // disposes it at the end of the block.
                using var measuredRenderer = new TextCanvasRenderer(_editingDraft?.Draft ?? element);
                measuredRenderer.UpdateLayout(default(SceneItemRenderContext));
                bounds = CalculateTextEditorBounds(element, textProperties, measuredRenderer);
                if (measuredRenderer.EffectiveFontSize > 0f)
                    fontSize = measuredRenderer.EffectiveFontSize;
                if (measuredRenderer.EffectiveLineHeight > 0f)
                    lineHeight = measuredRenderer.EffectiveLineHeight;
                if (measuredRenderer.EffectiveAscent > 0f)
                    _editingAscent = measuredRenderer.EffectiveAscent;
            }

            _editingElement = element;
            _editingCalloutAnchor = isCallout
                ? calloutAnchor
                : GeometricCalloutAnchor.None;
            // Kept so a plain commit can tell whether anything changed and so a cancel can restore
            // callout text. For text elements this is the raw text, without list prefixes.
            _editingOriginalText = text;
            // Only plain sessions open an undoable property operation here, scoped to this
            // element. Draft sessions leave this field null and go through the coordinator's
            // Commit and Cancel instead.
            if (_editingDraft is null && _scene is not null && OperationScopes is not null)
            {
                _editingOperation = OperationScopes.BeginPropertyOperation(
                    _scene,
                    [element],
                    isCallout ? "Изменить текст выноски" : "Изменить текст");
            }
            // The callout colour is built once and shared by the editor's foreground, with brush
            // opacity fixed at 1 so only the colour's own alpha applies.
            _editingCalloutForeground = isCallout
                ? new SolidColorBrush(Color.FromArgb(calloutProperties!.CalloutColorA, calloutProperties.CalloutColorR, calloutProperties.CalloutColorG, calloutProperties.CalloutColorB), 1)
                : null;

            // Only a text element with wrapping switched off gets NoWrap; callout labels always
            // wrap.
            var textWrapping = isTextElement && textProperties?.WrapEnabled == false
                ? TextWrapping.NoWrap
                : TextWrapping.Wrap;
            // Without a draft the TextBox receives the text with list prefixes already formatted
            // in. The RichTextBox gets no Text here because its content comes from the session
            // attached below. Both editors are sized exactly to the measured bounds and use a
            // transparent background and border.
            _editingTextBox = _editingDraft is null
                ? new TextBox
                {
                    Text = isTextElement && textProperties is not null
                        ? TextProperties.FormatListText(text, textProperties.ListType)
                        : text,
                    FontFamily = textProperties is not null
                        ? ResolveEditingFontFamily(textProperties)
                        : FontFamily.Default,
                    FontSize = fontSize,
                    LineHeight = lineHeight,
                    FontStyle = textProperties?.IsItalic == true
                        ? FontStyle.Italic
                        : FontStyle.Normal,
                    FontWeight = FontWeight.Normal,
                    TextAlignment = ConvertTextAlignment(textProperties?.HAlign ?? 1),
                    Foreground = isTextElement
                        ? new SolidColorBrush(Color.FromArgb(textProperties!.ColorA, textProperties.ColorR, textProperties.ColorG, textProperties.ColorB))
                        : _editingCalloutForeground,
                    TextWrapping = textWrapping,
                    Background = Brushes.Transparent,
                    BorderBrush = Brushes.Transparent,
                    Padding = new Thickness(0),
                    Width = bounds.Width,
                    Height = bounds.Height
                }
                : new RichTextBox
                {
                    FontFamily = textProperties is not null
                        ? ResolveEditingFontFamily(textProperties)
                        : FontFamily.Default,
                    FontSize = fontSize,
                    LineHeight = lineHeight,
                    FontStyle = textProperties?.IsItalic == true
                        ? FontStyle.Italic
                        : FontStyle.Normal,
                    FontWeight = FontWeight.Normal,
                    TextAlignment = ConvertTextAlignment(textProperties?.HAlign ?? 1),
                    Foreground = isTextElement
                        ? new SolidColorBrush(Color.FromArgb(textProperties!.ColorA, textProperties.ColorR, textProperties.ColorG, textProperties.ColorB))
                        : _editingCalloutForeground,
                    TextWrapping = textWrapping,
                    Background = Brushes.Transparent,
                    BorderBrush = Brushes.Transparent,
                    Padding = new Thickness(0),
                    Width = bounds.Width,
                    Height = bounds.Height
                };
            // Enter breaks the line in a text element (a callout commits on it instead).
            _editingTextBox.AcceptsReturn = isTextElement && textProperties!.AcceptsReturn;
            // An absolute 0,0 origin means the rotate transform's centre below is read in the
            // editor's own pixel coordinates.
            _editingTextBox.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute);
            // Only the RichTextBox branch reaches this, and the cast goes through object because
            // the field is typed as TextBox.
            if (_editingDraft is not null)
                ((RichTextBox)(object)_editingTextBox).AttachEditingSession(_editingDraft);
            // The caret takes the text colour for text elements, while callouts keep the
            // template's default caret brush.
            if (!isCallout)
                _editingTextBox.CaretBrush = _editingTextBox.Foreground;
            _editingTextBox.TemplateApplied += OnEditingTextBoxTemplateApplied;
            _editingTextBox.LayoutUpdated += OnEditingTextLayoutUpdated;

            // Horizontal scrolling is offered only when wrapping is off, and vertical scrolling
            // appears automatically in both cases.
            ScrollViewer.SetHorizontalScrollBarVisibility(
                _editingTextBox,
                textWrapping == TextWrapping.NoWrap
                    ? ScrollBarVisibility.Auto
                    : ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(
                _editingTextBox,
                ScrollBarVisibility.Auto);

            // A Canvas wrapper lets the editor be positioned at the bounds' X and Y in this
            // control's coordinates when it is adorned onto the canvas.
            _editingAdorner = new Canvas();
            Canvas.SetLeft(_editingTextBox, bounds.X);
            Canvas.SetTop(_editingTextBox, bounds.Y);
            // The element rotates about a pivot within its own bounds, so the centre is expressed
            // relative to the editor's top-left. For example, an origin at X 150 with editor X 120
            // gives a centre X of 30. For callouts, whose label bounds differ from the element
            // bounds, this keeps the label turning with the shape.
            if (element.Rotation != 0f)
            {
                Point2D editorRotationOrigin =
                    ElementTransformGeometry.RotationOrigin(
                        element.Bounds, element.Pivot);
                _editingTextBox.RenderTransform = new RotateTransform(
                    element.Rotation,
                    editorRotationOrigin.X - bounds.X,
                    editorRotationOrigin.Y - bounds.Y);
            }
            _editingAdorner.Children.Add(_editingTextBox);
            _editingTextBox.LostFocus += OnEditingTextBoxLostFocus;
            _editingTextBox.GotFocus += OnRichTextEditorGotFocus;
            // Tunnel routing with handledEventsToo lets this handler see Enter and Escape before
            // the TextBox acts on them, even if another handler has already marked them handled.
            _editingTextBox.AddHandler(
                KeyDownEvent,
                OnEditingTextBoxKeyDown,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            _editingTextBox.PropertyChanged += OnEditingTextBoxPropertyChanged;

            AdornerLayer.SetAdornedElement(_editingAdorner, this);
            layer.Children.Add(_editingAdorner);
            // The editor is added to the layer before focus is requested, because a control that
            // is not yet in the visual tree cannot take focus.
            PublishPreviewTextEditing();
            AttachRichTextAppearanceUpdates();
            if (takeFocus)
                _editingTextBox.Focus();
            QueueRichTextAppearanceUpdate();
            NotifyInputContextChanged();
            InvalidateVisual();
        }

        /// <summary>
        /// A draft session survives losing focus and only refreshes its appearance. A plain session
        /// commits on focus loss, and any failure is reported by TryCommitTextEditor.
        /// </summary>
        private void OnEditingTextBoxLostFocus(object? sender, RoutedEventArgs e)
        {
            if (_editingDraft is not null)
            {
                QueueRichTextAppearanceUpdate();
                return;
            }
            TryCommitTextEditor();
        }

        private void OnEditingTextBoxTemplateApplied(
            object? sender,
            TemplateAppliedEventArgs e)
        {
            // The presenter is stored for the baseline alignment in OnEditingTextLayoutUpdated.
            // The template's border takes the editor's transparent background so no themed fill
            // shows behind the text.
            _editingTextPresenter = e.NameScope.Find<TextPresenter>("PART_TextPresenter");
            if (e.NameScope.Find<Border>("PART_BorderElement") is { } borderElement
                && sender is TextBox appliedTextBox)
            {
                borderElement.Background = appliedTextBox.Background;
            }
            // A translate transform is installed only when a measured ascent exists. Layout
            // rounding is switched off so fractional baseline offsets are applied as computed.
            if (_editingTextPresenter is { } presenter &&
                double.IsFinite(_editingAscent))
            {
                presenter.RenderTransform = new TranslateTransform();
                presenter.UseLayoutRounding = false;
            }
        }

        /// <summary>
        /// Shifts the presenter so the first line's baseline sits at the renderer's ascent,
        /// matching where the canvas draws the text. For example, an ascent of 18 and a baseline of
        /// 20 give Y = -2. Writes that would move Y by 0.001 or less are skipped.
        /// </summary>
        private void OnEditingTextLayoutUpdated(object? sender, EventArgs e)
        {
            if (!double.IsFinite(_editingAscent) ||
                _editingTextPresenter is not { } presenter ||
                presenter.RenderTransform is not TranslateTransform transform)
            {
                return;
            }
            IReadOnlyList<TextLine> lines = presenter.TextLayout.TextLines;
            if (lines.Count > 0)
            {
                double y = _editingAscent - lines[0].Baseline;
                if (Math.Abs(transform.Y - y) > 0.001)
                    transform.Y = y;
            }
        }

        /// <summary>
        /// Enter on a callout commits and returns focus to the canvas, staying in the editor if the
        /// commit failed. Escape cancels and returns focus. Enter in a plain bulleted or numbered
        /// list inserts the next prefix instead of a bare line break.
        /// </summary>
        private void OnEditingTextBoxKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && _editingElement?.Properties is GeometricProperties)
            {
                e.Handled = true;
                if (TryCommitTextEditor())
                    Focus();
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                StopTextEditing(save: false);
                Focus();
                return;
            }

            if (e.Key == Key.Enter
                && _editingDraft is null
                && _editingElement?.Properties is TextProperties
                {
                    ListType: 1 or 2
                } textProperties
                && sender is TextBox listTextBox)
            {
                e.Handled = true;
                // The new number comes from the caret's line position, not from the digits already
                // typed. For example, with two newlines before the selection start, lineIndex is 2
                // and the text "\n4. " replaces the selection.
                int selectionStart = Math.Min(
                    listTextBox.SelectionStart,
                    listTextBox.SelectionEnd);
                string text = listTextBox.Text ?? string.Empty;
                int lineIndex = text[..selectionStart]
                    .Count(character => character == '\n');
                listTextBox.SelectedText = textProperties.ListType == 1
                    ? "\n• "
                    : $"\n{lineIndex + 2}. ";
            }
        }

        /// <summary>
        /// Only Text changes made while editing a callout are handled here, and each keystroke is
        /// written straight into the callout property. Text elements stay untouched until commit.
        /// </summary>
        private void OnEditingTextBoxPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != TextBox.TextProperty)
                return;
            if (_editingElement?.Properties is not GeometricProperties properties ||
                sender is not TextBox textBox)
            {
                return;
            }
            // Writing here makes multiline callout edits visible immediately.
            SetEditingCalloutText(properties, textBox.Text ?? string.Empty);
            InvalidateVisual();
        }

        /// <summary>
        /// Start writes the start label, and any other anchor value, End or None, writes the end
        /// label.
        /// </summary>
        private void SetEditingCalloutText(GeometricProperties properties, string text)
        {
            if (_editingCalloutAnchor == GeometricCalloutAnchor.Start)
                properties.StartCalloutText = text;
            else
                properties.EndCalloutText = text;
        }

        /// <summary>
        /// Returns false only when StopTextEditing throws. It also returns true when no editor was
        /// open, since StopTextEditing then returns immediately.
        /// </summary>
        private bool TryCommitTextEditor()
        {
            try
            {
                StopTextEditing(save: true);
                return true;
            }
            catch (Exception error)
            {
                ReportTextCommitFailure(error);
                return false;
            }
        }

        /// <summary>
        /// Always logs the error. The localized notification appears only when the service
        /// container exists and provides an INotificationService; otherwise the failure is only
        /// logged.
        /// </summary>
        private static void ReportTextCommitFailure(Exception error)
        {
            DiagnosticsLogger.Error("RichTextEditing", error);
            LocalizationManager localization = LocalizationManager.Instance;
            App.Services?.GetService<INotificationService>()?.ShowError(
                localization.Get("Text"),
                localization.Get("RichTextCommitFailed"));
        }

        /// <summary>
        /// Ends the editing session. Re-entry is blocked by _stoppingEdit, because detaching and
        /// removing the editor can raise LostFocus, which calls back in here.
        /// </summary>
        // HAlign as the text model stores it: 0 left, 1 center, 2 right, 3 justify. Callout
        // labels have no alignment of their own and are centred.
        private static TextAlignment ConvertTextAlignment(int hAlign) => hAlign switch
        {
            1 => TextAlignment.Center,
            2 => TextAlignment.Right,
            3 => TextAlignment.Justify,
            _ => TextAlignment.Left
        };

        /// <summary>
        /// save and commit mean the same thing, and discard overrides both. For example,
        /// StopTextEditing(commit: true, discard: true) ends with save false and takes the cancel
        /// path.
        /// </summary>
        internal void StopTextEditing(bool save = false, bool commit = false, bool discard = false)
        {
            save = (save || commit) && !discard;
            // A no-op when nothing is open, or when a stop is already under way.
            if (_editingTextBox is null || _editingElement is null || _stoppingEdit)
                return;
            _stoppingEdit = true;
            try
            {
                RichTextDraftSession? draft = _editingDraft;
                if (draft is not null)
                {
                    // The coordinator is told to commit or cancel only while this draft is still
                    // its active session and is not closed. Cancel is skipped while a document
                    // command is executing. Appearance updates are detached in every case.
                    if (ReferenceEquals(_textEditingCoordinator?.Active, draft) &&
                        !draft.IsClosed)
                    {
                        if (save)
                        {
                            _textEditingCoordinator.Commit();
                        }
                        else if (!_textEditingCoordinator.IsDocumentCommandExecuting)
                        {
                            _textEditingCoordinator.Cancel();
                        }
                    }
                    DetachRichTextAppearanceUpdates(draft);
                    _editingDraft = null;
                }
                else if (save)
                {
                    // The edit is compared with the original text formatted with its list
                    // prefixes, which is the form the editor started with, so an untouched editor
                    // writes nothing. A changed edit has its prefixes stripped and is applied with
                    // existing runs preserved.
                    string editedText = _editingTextBox.Text ?? string.Empty;
                    if (_editingElement.Type == CallaVia.Studio.Domain.Elements.ElementType.Text)
                    {
                        TextProperties properties = _editingElement.GetProperties<TextProperties>();
                        if (editedText != TextProperties.FormatListText(
                            _editingOriginalText,
                            properties.ListType))
                        {
                            properties.EditTextPreservingRuns(
                                RemoveEditingListPrefixes(editedText, properties.ListType));
                        }
                    }
                    else if (_editingElement.Properties is GeometricProperties properties)
                    {
                        // The property-change handler has already written each keystroke, and this
                        // writes the final text once more on commit.
                        SetEditingCalloutText(properties, editedText);
                    }
                }
                else
                {
                    // Roll the operation back first, then restore the original text.
                    _editingOperation?.Rollback();
                    // The callout text is restored because the live handler has been overwriting
                    // it during editing.
                    if (_editingElement.Properties is GeometricProperties properties)
                        SetEditingCalloutText(properties, _editingOriginalText);
                }
                // Clearing the field here keeps the finally block from rolling the operation back
                // after a normal stop. If anything above throws, the finally rolls it back
                // instead.
                _editingOperation?.Dispose();
                _editingOperation = null;
                // Handlers are removed before the editor leaves the layer, so a LostFocus raised
                // during removal no longer reaches OnEditingTextBoxLostFocus.
                _editingTextBox.LostFocus -= OnEditingTextBoxLostFocus;
                _editingTextBox.GotFocus -= OnRichTextEditorGotFocus;
                _editingTextBox.TemplateApplied -= OnEditingTextBoxTemplateApplied;
                _editingTextBox.LayoutUpdated -= OnEditingTextLayoutUpdated;
                _editingTextPresenter = null;
                _editingTextBox.RemoveHandler(KeyDownEvent, OnEditingTextBoxKeyDown);
                _editingTextBox.PropertyChanged -= OnEditingTextBoxPropertyChanged;
                AdornerLayer? layer = AdornerLayer.GetAdornerLayer(this);
                if (_editingAdorner is not null)
                {
                    layer?.Children.Remove(_editingAdorner);
                }
                _editingAdorner = null;
                _editingTextBox = null;
                NotifyInputContextChanged();
                ClearPreviewTextEditing();
                // Unregisters the embedded font collection that ResolveEditingFontFamily
                // registered for this session, if it registered one.
                if (_editingFontCollectionKey is { } collectionKey)
                {
                    FontManager.Current.RemoveFontCollection(collectionKey);
                    _editingFontCollectionKey = null;
                }
                _editingElement = null;
                _editingCalloutAnchor = GeometricCalloutAnchor.None;
                _editingCalloutForeground = null;
                _editingOriginalText = string.Empty;
                InvalidateVisual();
            }
            finally
            {
                // An operation is still present here only when the body threw before disposing it.
                // Rolling it back keeps a half-applied edit from remaining, and the exception
                // still propagates to the caller.
                if (_editingOperation is not null)
                {
                    _editingOperation.Rollback();
                    _editingOperation.Dispose();
                    _editingOperation = null;
                }
                _stoppingEdit = false;
            }
        }

        /// <summary>
        /// Reverses list formatting for list types 1 and 2 and returns other types untouched. CRLF
        /// is normalized to LF, and lines without a prefix are kept as they are. For example, "•
        /// a\n• b" becomes "a\nb", and "12. x" becomes "x", while "1.x" stays unchanged because the
        /// dot must be followed by a space.
        /// </summary>
        private static string RemoveEditingListPrefixes(string text, int listType)
        {
            if (listType is not 1 and not 2)
                return text;
            string[] lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index];
                if (listType == 1 &&
                    line.StartsWith("• ", StringComparison.Ordinal))
                {
                    lines[index] = line[2..];
                    continue;
                }
                if (listType == 2)
                {
                    int numberLength = 0;
                    while (numberLength < line.Length && char.IsAsciiDigit(line[numberLength]))
                        numberLength++;
                    if (numberLength > 0 &&
                        line.AsSpan(numberLength).StartsWith(". ", StringComparison.Ordinal))
                    {
                        lines[index] = line[(numberLength + 2)..];
                    }
                }
            }
            return string.Join('\n', lines);
        }

        /// <summary>
        /// Chooses the embedded font whose family matches case-insensitively, ranking each
        /// candidate by 1000 for an italic mismatch plus the weight difference. For example, a
        /// request for weight 700 upright scores an upright 400 at 300 and an italic 700 at 1000,
        /// so the 400 face is used. Without a match, the family name comes from
        /// SharedTypefaceCache.
        /// </summary>
        private FontFamily ResolveEditingFontFamily(TextProperties properties)
        {
            TextFontResource? font = properties.EmbeddedFonts
                .Where(font => string.Equals(font.Family, properties.FontFamily, StringComparison.OrdinalIgnoreCase))
                .OrderBy(font => (font.Italic == properties.IsItalic ? 0 : 1000) + Math.Abs(font.Weight - properties.FontWeight))
                .FirstOrDefault();
            string family = Engine.Rendering.SharedTypefaceCache.Get(
                properties.FontFamily,
                properties.FontWeight,
                properties.FontSlant switch
                {
                    TextFontSlant.Oblique => SKFontStyleSlant.Oblique,
                    TextFontSlant.Italic => SKFontStyleSlant.Italic,
                    _ => SKFontStyleSlant.Upright
                })
                .FamilyName;
            if (font is null)
                return new FontFamily(family);

            try
            {
                // Relative font paths are resolved against the properties' ResourceBasePath.
                string path = Path.IsPathRooted(font.Path)
                    ? font.Path
                    : Path.Combine(properties.ResourceBasePath, font.Path);
                // A fresh key per load keeps repeated sessions from colliding, and the key is
                // stored so StopTextEditing can remove the collection. The family name takes the
                // form key#face.
                var key = new Uri($"fonts:editing-{Guid.NewGuid():N}");
                var collection = new EmbeddedFontCollection(
                    key,
                    new Uri(Path.GetFullPath(path)));
                // An empty collection counts as a load failure and falls through to the system
                // family.
                if (collection.Count == 0)
                    throw new InvalidOperationException("Embedded editing font could not be loaded.");
                var embeddedFamily = new FontFamily($"{key.AbsoluteUri}#{collection[0].Name}");
                FontManager.Current.AddFontCollection(collection);
                _editingFontCollectionKey = key;
                return embeddedFamily;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Only the exception type name is logged. OutOfMemoryException is excluded from
                // the filter and propagates.
                DiagnosticsLogger.Warn("TextEditing", "Embedded font unavailable: " + error.GetType().Name);
                return new FontFamily(family);
            }
        }
        #endregion

        #region Selection API

        /// <summary>
        /// Exposes the selection's own list rather than a snapshot.
        /// </summary>
        public IReadOnlyList<CallaVia.Studio.Domain.Elements.SceneElement> SelectedElements => _selection.Selected;

        public void SetSelectedElements(IEnumerable<CallaVia.Studio.Domain.Elements.SceneElement> elements)
        {
            _selection.Set(elements);
        }

        private void SelectAllElements()
        {
            // Selects every element, pinned ones included, except locked elements.
            _selection.Set(Elements.Concat(PinnedElements).Where(element => !element.IsLocked));
        }

        public IEnumerable<CallaVia.Studio.Domain.Elements.SceneElement> GetSelectedElements()
        {
            return _selection.GetSelected();
        }

        /// <summary>
        /// Does nothing without a scene, a selection or undoable operations. Locked elements are
        /// never removed, and if every selected element is locked the selection is kept as it was.
        /// </summary>
        public void DeleteSelectedElements()
        {
            if (_scene is null || _selection.Count == 0) return;
            if (_undoableOps is null) return;

            var toRemove = _selection.Selected.Where(el => !el.IsLocked).ToList();
            if (toRemove.Count == 0) return;

            // The selection is cleared before the removal runs, so it never refers to removed
            // elements.
            _selection.Clear();
            _undoableOps.RemoveElements(_scene, toRemove, null);
        }

        #endregion

        #region Browser focus / input context

        /// <summary>Currently focused interactive browser element, or <c>null</c>.</summary>
        public CallaVia.Studio.Domain.Elements.BrowserProperties? ActiveBrowser { get; private set; }

        /// <summary>Scene element that owns <see cref="ActiveBrowser"/>, or <c>null</c>.</summary>
        public CallaVia.Studio.Domain.Elements.SceneElement? ActiveBrowserElement { get; private set; }

        /// <summary>
        /// On-screen rectangle of the focused browser, or <c>null</c> when nothing is focused.
        /// </summary>
        public Rect2D? ActiveBrowserBounds
        {
            get
            {
                // Recomputed on each read from the operator-audience displayed pose, so animation
                // and transforms are reflected in the result.
                var element = ActiveBrowserElement;
                return element is null ?
                    null : ResolveDisplayedPose(
                        element, SceneRenderAudience.Operator)
                        .AxisAlignedBounds;
            }
        }

        /// <summary>Raised when the active (or absent) browser focus changes.</summary>
        public event EventHandler? ActiveBrowserChanged;

        /// <summary>
        /// Any element that is not a browser, or that hides its interactive controls, is treated as
        /// null. The overlay is cleared only when it currently shows a browser, which leaves a
        /// media overlay in place. Passing the element that is already active only refreshes the
        /// overlay and raises no event.
        /// </summary>
        internal void SetActiveBrowser(CallaVia.Studio.Domain.Elements.SceneElement? element)
        {
            if (element?.Properties is not CallaVia.Studio.Domain.Elements.BrowserProperties ||
                !element.ShowInteractiveControls)
                element = null;
            if (element is not null)
                _elementControlsOverlay.SetElement(element);
            else if (_elementControlsOverlay.Element?.Properties is
                CallaVia.Studio.Domain.Elements.BrowserProperties)
                _elementControlsOverlay.SetElement(null);

            if (ReferenceEquals(element, ActiveBrowserElement))
                return;

            // The old element is unsubscribed and the new one subscribed, so that hiding its
            // controls later drops the browser focus.
            if (ActiveBrowserElement is not null)
                ActiveBrowserElement.ElementChanged -= OnActiveBrowserElementChanged;

            var properties = element?.Properties as CallaVia.Studio.Domain.Elements.BrowserProperties;
            ActiveBrowser = properties;
            ActiveBrowserElement = properties is null ? null : element;

            if (ActiveBrowserElement is not null)
                ActiveBrowserElement.ElementChanged += OnActiveBrowserElementChanged;

            ActiveBrowserChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnActiveBrowserElementChanged(
            CallaVia.Studio.Domain.Elements.SceneElement element,
            string propertyName)
        {
            // Only a change to ShowInteractiveControls matters here, and turning it off clears the
            // active browser.
            if (propertyName != nameof(CallaVia.Studio.Domain.Elements.SceneElement
                .ShowInteractiveControls))
                return;
            if (!element.ShowInteractiveControls)
                SetActiveBrowser(null);
        }
        #endregion

        #region Media focus / transport
        public CallaVia.Studio.Domain.Elements.MediaProperties? ActiveMedia { get; private set; }

        public IMediaTransport? ActiveMediaTransport { get; private set; }

        public CallaVia.Studio.Domain.Elements.SceneElement? ActiveMediaElement { get; private set; }

        public Rect2D? ActiveMediaBounds
        {
            get
            {
                var element = ActiveMediaElement;
                // Recomputed on each read from the operator-audience displayed pose of the active
                // media element.
                return element is null ?
                    null : ResolveDisplayedPose(
                        element, SceneRenderAudience.Operator)
                        .AxisAlignedBounds;
            }
        }

        public event EventHandler? ActiveMediaChanged;

        /// <summary>
        /// Unlike SetActiveBrowser, this sets the overlay unconditionally, so passing null clears
        /// whatever the overlay shows. ActiveMediaTransport is null when the element's media source
        /// does not implement IMediaTransport.
        /// </summary>
        internal void SetActiveMedia(CallaVia.Studio.Domain.Elements.SceneElement? element)
        {
            if (element?.Properties is not CallaVia.Studio.Domain.Elements.MediaProperties ||
                !element.ShowInteractiveControls)
                element = null;
            _elementControlsOverlay.SetElement(element);
            if (ReferenceEquals(element, ActiveMediaElement))
                return;

            if (ActiveMediaElement is not null)
                ActiveMediaElement.ElementChanged -= OnActiveMediaElementChanged;

            var properties = element?.Properties as CallaVia.Studio.Domain.Elements.MediaProperties;
            ActiveMedia = properties;
            ActiveMediaElement = properties is null ? null : element;
            ActiveMediaTransport = properties is null
                ? null
                : element!.MediaSource as IMediaTransport;

            if (ActiveMediaElement is not null)
                ActiveMediaElement.ElementChanged += OnActiveMediaElementChanged;

            ActiveMediaChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnActiveMediaElementChanged(
            CallaVia.Studio.Domain.Elements.SceneElement element,
            string propertyName)
        {
            // Only a change to ShowInteractiveControls matters here, and turning it off clears the
            // active media.
            if (propertyName != nameof(CallaVia.Studio.Domain.Elements.SceneElement
                .ShowInteractiveControls))
                return;
            if (!element.ShowInteractiveControls)
                SetActiveMedia(null);
        }
        #endregion
    }
}
