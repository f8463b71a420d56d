/*
 * Keeps a plain Avalonia TextBox in step with a rich TextProperties document and its
 * TextEditingSession, so that rendering, selection and edits go through the rich model. Keyboard,
 * text input and input-method changes run inside a native-input scope. During that scope,
 * CoerceText records each before/after text snapshot, and CommitNativeInput replays them into the
 * session as run-preserving replacements. Edits go through ExecuteEdit: an open input-method
 * composition absorbs them, otherwise they become undoable RichTextEditCommands when a history is
 * configured, or are applied directly. A _synchronizing flag stops the echo between the text box
 * properties and the session, and clipboard work uses generation stamps to drop results that
 * arrive after the editor state has moved on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services;
using CallaVia.Studio.Controls.RichText;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.Notifications;

namespace CallaVia.Studio.Controls;

/// <summary>Editable rich text box backed by presentation-free scene-element runs.</summary>
public sealed class RichTextBox : TextBox {
	/// <summary>
	/// Defaults to one-way binding; each change of this value tears down the current session,
	/// composition and history in OnPropertyChanged and builds a fresh session.
	/// </summary>
	public static readonly StyledProperty<TextProperties?> DocumentProperty = AvaloniaProperty.Register<RichTextBox, TextProperties?>(nameof(Document), defaultBindingMode: BindingMode.OneWay);
	/// <summary>
	/// Both flags are only forwarded to the presenter, in OnApplyTemplate and whenever they change.
	/// </summary>
	public static readonly StyledProperty<bool> UseDocumentColorsProperty = AvaloniaProperty.Register<RichTextBox, bool>(nameof(UseDocumentColors), true);
	public static readonly StyledProperty<bool> UseDocumentFontsProperty = AvaloniaProperty.Register<RichTextBox, bool>(nameof(UseDocumentFonts), true);
	/// <summary>
	/// Set together by ConfigureHistory and cleared together whenever Document changes; edits are
	/// recorded as commands only while both history and element are set.
	/// </summary>
	private SceneElement? _historyElement;
	private Scene? _historyScene;
	private IUndoRedoManager? _history;
	/// <summary>
	/// Pending edit for an active input-method composition; while it is open, native edits are
	/// applied to it instead of being pushed to history.
	/// </summary>
	private RichTextPendingEdit? _nativeComposition;
	private RichTextDraftSession? _draft;
	private RichInputMethodClient? _inputMethodClient;
	private TextProperties? _subscribed;
	private TextEditingSession? _session;
	private RichTextPresenter? _presenter;
	/// <summary>
	/// _synchronizing marks writes this control makes itself, so property and selection handlers
	/// ignore them; _discardNativeInput swallows input after a composition was retired; the two
	/// Windows flags coordinate the message hook with empty preedit updates;
	/// _includeSelectionChanges is true only for draft sessions.
	/// </summary>
	private bool _attached, _synchronizing, _discardNativeInput, _skipWindowsStartClear, _windowsCompositionEnding, _includeSelectionChanges;
	private TopLevel? _inputMethodRoot;
	/// <summary>
	/// Filled by CoerceText while _nativeDepth is above zero; emptied after the outermost native
	/// call commits or fails.
	/// </summary>
	private readonly List<NativeReplacement> _pending = new();
	private Key _nativeKey;
	private int _nativeDepth;
	/// <summary>
	/// Increased on every capture, attach and detach, so an async clipboard operation started
	/// earlier sees a mismatch and does nothing.
	/// </summary>
	private long _clipboardGeneration;
	public bool UseDocumentFonts { get => GetValue(UseDocumentFontsProperty); set => SetValue(UseDocumentFontsProperty, value); }
	public bool UseDocumentColors { get => GetValue(UseDocumentColorsProperty); set => SetValue(UseDocumentColorsProperty, value); }
	/// <summary>
	/// Reuses TextBox styling; rendering relies on the template providing a RichTextPresenter named
	/// PART_TextPresenter, otherwise _presenter stays null.
	/// </summary>
	protected override Type StyleKeyOverride => typeof(TextBox);

	public TextProperties? Document { get => GetValue(DocumentProperty); set => SetValue(DocumentProperty, value); }
	public TextEditingSession? EditingSession => _session;
	public event EventHandler? EditingStateChanged, EditingRequested;

	/// <summary>
	/// Built-in undo is off because edits go through the rich history, and the selection is kept on
	/// focus loss. Clipboard events are redirected to the rich handlers, and input-method client
	/// requests are intercepted so the platform client can be wrapped.
	/// </summary>
	public RichTextBox() {
		Classes.Add("rich-text");
		IsUndoEnabled = false;
		ClearSelectionOnLostFocus = false;
		CopyingToClipboard += OnClipboardOperation;
		CuttingToClipboard += OnClipboardOperation;
		PastingFromClipboard += OnClipboardOperation;
		AddHandler(InputElement.TextInputMethodClientRequestedEvent, OnInputMethodClientRequested, RoutingStrategies.Bubble);
	}

	/// <summary>
	/// Only takes over when a session exists; without one the base text box handles the clipboard.
	/// As an async void handler it cannot pass errors to its caller, so failures are logged and
	/// shown as a notification.
	/// </summary>
	private async void OnClipboardOperation(object? sender, RoutedEventArgs e) {
		if (_session is null) return;
		e.Handled = true;
		var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
		if (clipboard is null) return;
		try {
			if (e.RoutedEvent == PastingFromClipboardEvent) await PasteRichTextAsync(() => clipboard.TryGetDataAsync());
			else await CopyRichTextAsync(data => clipboard.SetDataAsync(data), e.RoutedEvent == CuttingToClipboardEvent);
		} catch (Exception exception) {
			DiagnosticsLogger.Error("RichTextClipboard", exception);
			var loc = LocalizationManager.Instance;
			App.Services?.GetService<INotificationService>()?.ShowError(loc.Get("Text"), loc.Get("RichTextClipboardFailed"));
		}
	}

	/// <summary>
	/// Detaches the document from the old presenter before the base class swaps template parts,
	/// then hands the current document and flags to the new presenter.
	/// </summary>
	protected override void OnApplyTemplate(TemplateAppliedEventArgs e) {
		if (_presenter is not null) _presenter.Document = null;
		base.OnApplyTemplate(e);
		_presenter = e.NameScope.Find<RichTextPresenter>("PART_TextPresenter");
		if (_presenter is not null) {
			_presenter.Document = Document;
			_presenter.UseDocumentColors = UseDocumentColors;
			_presenter.UseDocumentFonts = UseDocumentFonts;
		}
	}

	/// <summary>
	/// For cut, EditingRequested is raised first because a listener may attach a draft session, so
	/// _session is read afterwards. The selection is normalised, e.g. anchor 7 and focus 3 give
	/// start 3 and length 4. If writing fails the transfer is disposed and the exception rethrown;
	/// the cut deletion happens only if nothing changed during the await.
	/// </summary>
	internal async Task CopyRichTextAsync(Func<IAsyncDataTransfer, Task> write, bool cut) {
		FinishInputMethodForCommand();
		if (cut && !IsReadOnly) EditingRequested?.Invoke(this, EventArgs.Empty);
		if (_session is not { } session || SelectionStart == SelectionEnd || (cut && IsReadOnly)) return;
		session.SetSelection(SelectionStart, SelectionEnd);
		var stamp = CaptureClipboardState(session);
		var data = RichTextClipboardTransfer.Create(session.Properties, Math.Min(session.Anchor, session.Focus), Math.Abs(session.Focus - session.Anchor));
		try {
			await write(data);
		} catch {
			((IDisposable)data).Dispose();
			throw;
		}
		if (cut && IsCurrentClipboardState(session, stamp)) ExecuteEdit(() => session.ReplaceSelection(string.Empty), false);
	}

	/// <summary>
	/// The state is checked after each await, since the user may type or the session may be
	/// replaced meanwhile. Run data is pasted with its paragraph list types and levels, plain text
	/// otherwise, and a warning from the reader is shown to the user. The data is disposed in the
	/// finally on every exit path once it has been read.
	/// </summary>
	internal async Task PasteRichTextAsync(Func<Task<IAsyncDataTransfer?>> read) {
		FinishInputMethodForCommand();
		if (!IsReadOnly) EditingRequested?.Invoke(this, EventArgs.Empty);
		if (_session is not { } session || IsReadOnly) return;
		session.SetSelection(SelectionStart, SelectionEnd);
		var stamp = CaptureClipboardState(session);
		var data = await read();
		try {
			if (data is null || !IsCurrentClipboardState(session, stamp)) return;
			var content = await RichTextClipboardTransfer.ReadAsync(data);
			if (content is null || content.Text.Length == 0 || !IsCurrentClipboardState(session, stamp)) return;
			ExecuteEdit(() => {
				if (content.Runs is { } runs) session.ReplaceSelection(runs, content.ParagraphListTypes, content.ParagraphListLevels);
				else session.ReplaceSelection(content.Text);
			}, false);
			if (content.Warning is not null) {
				var loc = LocalizationManager.Instance;
				App.Services?.GetService<INotificationService>()?.ShowWarning(loc.Get("Text"), loc.Get("RichTextClipboardFormattingLost"));
			}
		} finally {
			data?.Dispose();
		}
	}

	private readonly record struct ClipboardState(long Generation, long ContentVersion, long EditingGroup, TextEditingSession.SelectionState Selection);

	/// <summary>
	/// The pre-increment gives every capture a new generation, so with two overlapping pastes only
	/// the later one can still match.
	/// </summary>
	private ClipboardState CaptureClipboardState(TextEditingSession session) => new(++_clipboardGeneration, session.Properties.ContentVersion, session.EditingGroup, session.CaptureSelection());

	/// <summary>
	/// A stamp stays valid only while the control is attached and editable, the draft is open, the
	/// same session is active, and no later capture, content change, editing group change or
	/// selection change has happened.
	/// </summary>
	private bool IsCurrentClipboardState(TextEditingSession session, ClipboardState state) => _attached && !IsReadOnly && _draft?.IsClosed != true && ReferenceEquals(_session, session) && state.Generation == _clipboardGeneration && state.ContentVersion == session.Properties.ContentVersion && state.EditingGroup == session.EditingGroup && state.Selection == session.CaptureSelection();

	/// <summary>
	/// Document must be assigned first: its change handler resets the session, draft and history,
	/// which the following lines then replace with the draft's own session and history. The new
	/// session is subscribed only when attached, and ConfigureHistory validates against the
	/// Document just set.
	/// </summary>
	internal void AttachEditingSession(RichTextDraftSession draft) {
		ArgumentNullException.ThrowIfNull(draft);
		ObjectDisposedException.ThrowIf(draft.IsClosed, draft);
		Document = draft.Properties;
		if (_session is not null) _session.SelectionChanged -= OnSessionSelectionChanged;
		_session = draft.Selection;
		_draft = draft;
		_includeSelectionChanges = true;
		if (_attached) _session.SelectionChanged += OnSessionSelectionChanged;
		ConfigureHistory(draft.Draft, draft.History);
		_clipboardGeneration++;
		SynchronizeDocument();
	}

	/// <summary>
	/// Throws unless the element's properties are the very document being edited, so commands
	/// always mutate what is displayed; the optional scene is passed to each command.
	/// </summary>
	internal void ConfigureHistory(SceneElement element, IUndoRedoManager history, Scene? scene = null) {
		ArgumentNullException.ThrowIfNull(history);
		if (!ReferenceEquals(element.Properties, Document)) throw new ArgumentException("History element must own the editor document.", nameof(element));
		_historyElement = element;
		_history = history;
		_historyScene = scene;
	}

	/// <summary>
	/// A closed draft throws. Non-native edits finish any composition first. Native edits during an
	/// open composition are applied to it and bypass history. Otherwise the mutation is wrapped in
	/// a RichTextEditCommand when history, element and session are all present, and run directly if
	/// any is missing.
	/// </summary>
	private void ExecuteEdit(Action mutation, bool mergeTyping, bool nativeInput = false) {
		ObjectDisposedException.ThrowIf(_draft?.IsClosed == true, _draft!);
		if (!nativeInput) FinishInputMethodForCommand();
		if (nativeInput && _nativeComposition is { IsCompleted: false } activeComposition) { activeComposition.Apply(mutation); return; }
		if (_history is { } history && _historyElement is { } element && _session is { } session) history.ExecuteCommand(new RichTextEditCommand(element, session, mutation, LocalizationManager.Instance.Get("Text"), mergeTyping, _historyScene, _includeSelectionChanges));
		else mutation();
	}

	/// <summary>
	/// Does nothing if read-only or a composition is already open. EditingRequested may attach a
	/// draft or make the control read-only, so both are checked again afterwards. Without a draft,
	/// the pending edit uses the history element or a placeholder text element over the session's
	/// properties.
	/// </summary>
	internal void BeginNativeComposition() {
		if (IsReadOnly || _nativeComposition is { IsCompleted: false }) return;
		EditingRequested?.Invoke(this, EventArgs.Empty);
		if (IsReadOnly || _session is not { } session) return;
		session.SetSelection(SelectionStart, SelectionEnd);
		_nativeComposition = _draft?.BeginPendingInput() ?? new(_historyElement ?? new("native-rich-input", ElementType.Text, default, session.Properties), session, _history);
	}

	/// <summary>
	/// The field is cleared before completion so re-entrant calls see no composition. Disposal and
	/// resync happen even if Complete throws.
	/// </summary>
	internal void EndNativeComposition(bool acceptUnconfirmed) {
		var pending = _nativeComposition;
		_nativeComposition = null;
		if (pending is null) return;
		try {
			if (!pending.IsCompleted) pending.Complete(acceptUnconfirmed);
		} finally {
			pending.Dispose();
			SynchronizeDocument();
		}
	}

	/// <summary>
	/// Finishes input-method work and syncs the selection before formatting; wholeDocumentWhenEmpty
	/// is passed to the session.
	/// </summary>
	public void FormatSelection(Func<TextRun, TextRun> format, bool wholeDocumentWhenEmpty = false) {
		FinishInputMethodForCommand();
		if (!IsReadOnly) EditingRequested?.Invoke(this, EventArgs.Empty);
		if (_session is null || IsReadOnly) return;
		_session.SetSelection(SelectionStart, SelectionEnd);
		ExecuteEdit(() => _session.Format(format, wholeDocumentWhenEmpty), false);
		EditingStateChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// During native input, every real text change is recorded with the selection, caret and key at
	/// that moment. When nothing is pending and a selection exists, an unchanged text is recorded
	/// too; replayed, "abc" to "abc" over 1..3 replaces the range with "bc".
	/// </summary>
	protected override string? CoerceText(string? value) {
		var coerced = base.CoerceText(value);
		if (_nativeDepth > 0 && !_synchronizing && _session is not null && (Text != coerced || (_pending.Count == 0 && SelectionStart != SelectionEnd))) _pending.Add(new(Text ?? string.Empty, coerced ?? string.Empty, SelectionStart, SelectionEnd, CaretIndex, _nativeKey));
		return coerced;
	}

	/// <summary>
	/// Input is swallowed when detached, when a stale composition is rejected, or when the draft is
	/// closed. If the text changed while a composition is open, this committed text confirms and
	/// ends the composition.
	/// </summary>
	protected override void OnTextInput(TextInputEventArgs e) {
		if (!_attached || RejectStaleComposition() || _draft?.IsClosed == true) { e.Handled = true; return; }
		if (!IsReadOnly) EditingRequested?.Invoke(this, EventArgs.Empty);
		var session = _session;
		var versionBefore = session?.Properties.ContentVersion;
		RunNativeInput(Key.None, () => base.OnTextInput(e));
		if (!IsReadOnly && ReferenceEquals(session, _session) && session?.Properties.ContentVersion != versionBefore && _nativeComposition is { IsCompleted: false } editedComposition) { editedComposition.Confirm(); EndNativeComposition(false); }
	}

	protected override void OnKeyDown(KeyEventArgs e) {
		// Any non-modifier key clears the discard state and drops the composition reference.
		if (_discardNativeInput && e.Key is not (Key.LWin or Key.RWin or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt)) { _discardNativeInput = false; _nativeComposition = null; }
		var modifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
		// Tab or Shift+Tab changes list levels only with no composition and when the selected
		// range is a list range.
		var listIndent = !IsReadOnly && e.Key == Key.Tab && (e.KeyModifiers is KeyModifiers.None or KeyModifiers.Shift) && _nativeComposition is null && _session is { } tabSession && tabSession.Properties.IsListRange(Math.Min(SelectionStart, SelectionEnd), Math.Abs(SelectionEnd - SelectionStart));
		if (e.KeyModifiers == modifier && e.Key is Key.A or Key.C or Key.V or Key.X) FinishInputMethodForCommand();
		if (!IsReadOnly && e.Key is Key.B or Key.I or Key.U && e.KeyModifiers == modifier) FinishInputMethodForCommand();
		if (!IsReadOnly && (e.Key is Key.Back or Key.Delete || e.Key == Key.Return && AcceptsReturn || e.Key == Key.Tab && (AcceptsTab || listIndent) || e.KeyModifiers == modifier && e.Key is Key.B or Key.I or Key.U)) EditingRequested?.Invoke(this, EventArgs.Empty);
		// Modifier+Z undoes; modifier+Y, or either key with Shift, redoes. An open composition is
		// cancelled instead of touching history.
		if (_history is { } history && (e.KeyModifiers == modifier || e.KeyModifiers == (modifier | KeyModifiers.Shift)) && e.Key is Key.Z or Key.Y) {
			if (_nativeComposition is { IsCompleted: false } activeComposition) { RetireInputMethodClient(); activeComposition.Cancel(); EndNativeComposition(false); RequeryInputMethodClient(); e.Handled = true; return; }
			if (e.Key == Key.Y || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) history.Redo();
			else history.Undo();
			e.Handled = true;
			return;
		}
		if (!IsReadOnly && _session is { } formatSession && e.KeyModifiers == modifier && e.Key is Key.B or Key.I or Key.U) {
			formatSession.SetSelection(SelectionStart, SelectionEnd);
			var properties = formatSession.Properties;
			// enabled is false only when the first tuple item is true and the second false; every
			// other combination turns the style on.
			var state = formatSession.GetSelectionValue(run => e.Key switch { Key.B => run.ResolveWeight(properties.FontWeight) >= 700, Key.I => run.ResolveItalic(properties.IsItalic), _ => run.ResolveUnderline(properties.IsUnderline) });
			var enabled = state.Item2 || !state.Item1;
			// Bold switches the weight between 700 and 400, italic clears any explicit slant, and
			// underline sets its override flag.
			FormatSelection(run => e.Key switch {
				Key.B => run with { Bold = enabled, FontWeight = enabled ? 700 : 400 },
				Key.I => run with { Italic = enabled, ItalicOverride = enabled, FontSlant = null },
				_ => run with { Underline = enabled, UnderlineOverride = enabled },
			}, false);
			e.Handled = true;
			return;
		}
		// Shift+Tab lowers the level of the normalised range by one; Tab raises it by one.
		if (listIndent && !IsReadOnly && _session is { } indentSession) {
			indentSession.SetSelection(SelectionStart, SelectionEnd);
			var range = indentSession.Properties.NormalizeTextRange(SelectionStart, SelectionEnd);
			ExecuteEdit(() => indentSession.Properties.ChangeParagraphListLevel(range.Item1, range.Item2, e.KeyModifiers == KeyModifiers.Shift ? -1 : 1), false);
			EditingStateChanged?.Invoke(this, EventArgs.Empty);
			e.Handled = true;
			return;
		}
		// Return at a caret in an empty list paragraph lowers its list level by one and inserts no
		// line break.
		if (!IsReadOnly && AcceptsReturn && e.Key == Key.Return && e.KeyModifiers == KeyModifiers.None && _nativeComposition is null && SelectionStart == SelectionEnd && _session is { } listSession && listSession.Properties.IsEmptyListParagraph(CaretIndex)) {
			listSession.SetSelection(SelectionStart, SelectionEnd);
			ExecuteEdit(() => listSession.Properties.ChangeParagraphListLevel(listSession.Focus, 0, -1), false);
			EditingStateChanged?.Invoke(this, EventArgs.Empty);
			e.Handled = true;
			return;
		}
		// All other keys go to the base text box inside a native scope, so their text changes are
		// captured and replayed.
		RunNativeInput(e.Key, () => base.OnKeyDown(e));
	}

	/// <summary>
	/// The key is saved and restored so nested scopes see their own key. Only the outermost scope
	/// commits. If the action throws, recorded changes are dropped and the text box is reset from
	/// the document.
	/// </summary>
	private void RunNativeInput(Key key, Action action) {
		var previousKey = _nativeKey;
		_nativeKey = key;
		_nativeDepth++;
		var completed = false;
		try { action(); completed = true; }
		finally {
			_nativeDepth--;
			_nativeKey = previousKey;
			if (_nativeDepth == 0) {
				if (completed) CommitNativeInput();
				else {
					_pending.Clear();
					SynchronizeDocument();
				}
			}
		}
	}

	/// <summary>
	/// With nothing recorded, only a selection move is copied into the session, and not while a
	/// composition is open. Recorded changes are applied as a mergeable typing edit in native mode.
	/// </summary>
	private void CommitNativeInput() {
		if (_session is null) return;
		if (_pending.Count == 0) {
			if ((_nativeComposition is null || _nativeComposition.IsCompleted) && (_session.Anchor != SelectionStart || _session.Focus != SelectionEnd)) {
				_synchronizing = true;
				try { _session.SetSelection(SelectionStart, SelectionEnd); }
				finally { _synchronizing = false; }
				EditingStateChanged?.Invoke(this, EventArgs.Empty);
			}
			return;
		}
		_synchronizing = true;
		try { ExecuteEdit(ApplyNativeReplacements, true, true); }
		finally { _pending.Clear(); SynchronizeDocument(); }
		EditingStateChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Each entry must start from the session's current text, so entries chain. With no selection
	/// and shorter text, the removed span comes from the caret and key: "hello" to "helo" with Back
	/// at caret 4 gives anchor 3, removed 1, inserted 0. Prefix and suffix must match, otherwise it
	/// throws.
	/// </summary>
	private void ApplyNativeReplacements() {
		if (_session is null) return;
		foreach (var replacement in _pending) {
			if (_session.Properties.Text != replacement.Before) throw new InvalidOperationException("Native text and rich text session diverged.");
			var anchor = Math.Min(replacement.Anchor, replacement.Focus);
			var removed = Math.Abs(replacement.Anchor - replacement.Focus);
			if (removed == 0 && replacement.After.Length < replacement.Before.Length) {
				removed = replacement.Before.Length - replacement.After.Length;
				anchor = replacement.Key == Key.Back ? replacement.Caret - removed : replacement.Caret;
			}
			var inserted = replacement.After.Length - replacement.Before.Length + removed;
			if (anchor < 0 || inserted < 0 || anchor + inserted > replacement.After.Length || anchor + removed > replacement.Before.Length || !replacement.Before.AsSpan(0, anchor).SequenceEqual(replacement.After.AsSpan(0, anchor)) || !replacement.Before.AsSpan(anchor + removed).SequenceEqual(replacement.After.AsSpan(anchor + inserted))) throw new InvalidOperationException("Native replacement is not anchored to its selection.");
			_session.SetSelection(anchor, anchor + removed);
			_session.ReplaceSelection(replacement.After.Substring(anchor, inserted));
		}
	}
	private readonly record struct NativeReplacement(string Before, string After, int Anchor, int Focus, int Caret, Key Key);

	/// <summary>
	/// A Document change retires the input method, disposes the composition, unsubscribes and
	/// rebuilds the session. Switching to read-only ends any composition.
	/// </summary>
	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
		base.OnPropertyChanged(change);
		if (change.Property == UseDocumentColorsProperty && _presenter is not null) _presenter.UseDocumentColors = UseDocumentColors;
		else if (change.Property == UseDocumentFontsProperty && _presenter is not null) _presenter.UseDocumentFonts = UseDocumentFonts;
		else if (change.Property == DocumentProperty) {
			RetireInputMethodClient();
			var composition = _nativeComposition;
			_nativeComposition = null;
			composition?.Dispose();
			if (_subscribed is not null) _subscribed.PropertyChanged -= OnDocumentChanged;
			if (_session is not null) _session.SelectionChanged -= OnSessionSelectionChanged;
			_history = null; _historyElement = null; _historyScene = null;
			_draft = null; _includeSelectionChanges = false;
			_subscribed = Document;
			if (_presenter is not null) _presenter.Document = Document;
			_session = Document is null ? null : new(Document);
			if (_attached && _subscribed is not null) _subscribed.PropertyChanged += OnDocumentChanged;
			if (_attached && _session is not null) _session.SelectionChanged += OnSessionSelectionChanged;
			SynchronizeDocument();
			RequeryInputMethodClient();
		} else if (change.Property == IsReadOnlyProperty && IsReadOnly) {
			RetireInputMethodClient();
			EndNativeComposition(false);
			RequeryInputMethodClient();
		} else if (change.Property == TextProperty && !_synchronizing && _nativeDepth == 0 && _session is not null && Text != _session.Properties.Text) {
			var replacement = Text ?? string.Empty;
			FinishInputMethodForCommand();
			if (!IsReadOnly) EditingRequested?.Invoke(this, EventArgs.Empty);
			if (IsReadOnly) { SynchronizeDocument(); return; }
			_synchronizing = true;
			try { ExecuteEdit(() => { var state = _session.CaptureSelection(); _session.Properties.EditTextPreservingRuns(replacement); _session.RestoreSelection(state); }, false); }
			finally { SynchronizeDocument(); }
		} else if ((change.Property == SelectionStartProperty || change.Property == SelectionEndProperty) && !_synchronizing && _nativeDepth == 0 && _session is not null) {
			_synchronizing = true;
			try { _session.SetSelection(SelectionStart, SelectionEnd); }
			finally { _synchronizing = false; }
			EditingStateChanged?.Invoke(this, EventArgs.Empty);
		}
	}
	/// <summary>
	/// A null or empty property name means everything changed, so it resyncs like a Text change.
	/// State notifications are held back while history is executing.
	/// </summary>
	private void OnDocumentChanged(object? sender, PropertyChangedEventArgs e) { if (_synchronizing) return; if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(TextProperties.Text)) SynchronizeDocument(); if (_history?.IsExecuting != true) EditingStateChanged?.Invoke(this, EventArgs.Empty); }
	/// <summary>
	/// Text is set before the indices so they are valid, and the caret follows the focus.
	/// </summary>
	private void OnSessionSelectionChanged(object? sender, EventArgs e) { if (_synchronizing || _session is null) return; _synchronizing = true; try { SetCurrentValue(TextProperty, _session.Properties.Text); CaretIndex = _session.Focus; SelectionStart = _session.Anchor; SelectionEnd = _session.Focus; } finally { _synchronizing = false; } EditingStateChanged?.Invoke(this, EventArgs.Empty); }
	/// <summary>
	/// Clamps the session ends to the text length, e.g. anchor 10 on six characters becomes 6. It
	/// does not write the selection back to the session while history is executing.
	/// </summary>
	private void SynchronizeDocument() {
		_synchronizing = true;
		try { SetCurrentValue(TextProperty, Document?.Text ?? string.Empty); if (_session is { } session) { var max = Text?.Length ?? 0; var anchor = Math.Min(session.Anchor, max); var focus = Math.Min(session.Focus, max); if (_history?.IsExecuting != true) session.SetSelection(anchor, focus); CaretIndex = focus; SelectionStart = anchor; SelectionEnd = focus; } }
		finally { _synchronizing = false; }
	}
	/// <summary>
	/// Subscriptions exist only while attached; everything is resynced on attach.
	/// </summary>
	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) { base.OnAttachedToVisualTree(e); _attached = true; AttachInputMethodHook(); if (_subscribed is not null) _subscribed.PropertyChanged += OnDocumentChanged; if (_session is not null) _session.SelectionChanged += OnSessionSelectionChanged; SynchronizeDocument(); }
	/// <summary>
	/// Ends composition and unsubscribes. Raising the clipboard generation makes in-flight
	/// clipboard work stale.
	/// </summary>
	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) { _attached = false; DetachInputMethodHook(); RetireInputMethodClient(); EndNativeComposition(false); if (_subscribed is not null) _subscribed.PropertyChanged -= OnDocumentChanged; if (_session is not null) _session.SelectionChanged -= OnSessionSelectionChanged; _clipboardGeneration++; _pending.Clear(); base.OnDetachedFromVisualTree(e); }

	/// <summary>
	/// Used before commands: retires the client, completes any draft pending input without
	/// accepting unconfirmed text, and asks the platform for a fresh client.
	/// </summary>
	private void FinishInputMethodForCommand() {
		if (_nativeComposition is null && _draft?.PendingInput is null) return;
		RetireInputMethodClient();
		_draft?.CompletePendingInput(false);
		EndNativeComposition(false);
		RequeryInputMethodClient();
	}

	/// <summary>
	/// Installs the window-message hook only on Windows.
	/// </summary>
	private void AttachInputMethodHook() {
		if (!OperatingSystem.IsWindows()) return;
		_inputMethodRoot = TopLevel.GetTopLevel(this);
		if (_inputMethodRoot is not null) Win32Properties.AddWndProcHookCallback(_inputMethodRoot, OnInputMethodWindowMessage);
	}

	private void DetachInputMethodHook() {
		if (_inputMethodRoot is not null) Win32Properties.RemoveWndProcHookCallback(_inputMethodRoot, OnInputMethodWindowMessage);
		_inputMethodRoot = null;
	}

	/// <summary>
	/// Only these two values are forwarded. The hook returns zero and never sets handled, so
	/// messages continue normally.
	/// </summary>
	private IntPtr OnInputMethodWindowMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam, ref bool handled) {
		if (message is 0x010D or 0x010E) HandleWindowsInputMethodMessage(message);
		return IntPtr.Zero;
	}

	/// <summary>
	/// The first value restarts composition and sets _skipWindowsStartClear so the empty preedit
	/// that follows does not end it. The second marks the composition as ending so the next empty
	/// preedit clears the discard state.
	/// </summary>
	internal void HandleWindowsInputMethodMessage(uint message) {
		if (!IsFocused) return;
		if (message == 0x010D) {
			EndNativeComposition(false);
			_discardNativeInput = false;
			BeginNativeComposition();
			_skipWindowsStartClear = true;
			_windowsCompositionEnding = false;
		} else if (message == 0x010E) {
			_skipWindowsStartClear = false;
			_windowsCompositionEnding = true;
		}
	}

	/// <summary>
	/// Edits may start only when attached, focused and editable. A completed-but-unreleased
	/// composition is rejected instead.
	/// </summary>
	private bool CanStartInputMethodEdit() {
		if (!_attached || !IsFocused || IsReadOnly) return false;
		if (_nativeComposition is { IsCompleted: true }) { RejectStaleComposition(); return false; }
		_discardNativeInput = false;
		return true;
	}

	protected override void OnLostFocus(FocusChangedEventArgs e) {
		RetireInputMethodClient();
		EndNativeComposition(false);
		base.OnLostFocus(e);
	}

	protected override void OnGotFocus(FocusChangedEventArgs e) {
		_discardNativeInput = false;
		base.OnGotFocus(e);
		RequeryInputMethodClient();
	}

	/// <summary>
	/// Returns true when input must be swallowed: either a completed composition is retired now, or
	/// discarding is already active.
	/// </summary>
	private bool RejectStaleComposition() {
		if (_nativeComposition is not { IsCompleted: true }) return _discardNativeInput;
		RetireInputMethodClient();
		_nativeComposition = null;
		_discardNativeInput = true;
		RequeryInputMethodClient();
		return true;
	}

	/// <summary>
	/// Retiring with a composition open puts the control into discard mode until a key, focus or
	/// input-method event clears it.
	/// </summary>
	private void RetireInputMethodClient() {
		if (_nativeComposition is not null) _discardNativeInput = true;
		_inputMethodClient?.Dispose();
		_inputMethodClient = null;
		_skipWindowsStartClear = false;
	}

	private void RequeryInputMethodClient() {
		if (!_attached || !IsFocused) return;
		RaiseEvent(new TextInputMethodClientRequeryRequestedEventArgs { RoutedEvent = InputMethod.TextInputMethodClientRequeryRequestedEvent });
	}

	/// <summary>
	/// Wraps the platform client, reusing the wrapper while the inner client is the same.
	/// </summary>
	private void OnInputMethodClientRequested(object? sender, TextInputMethodClientRequestedEventArgs e) {
		if (e.Client is not { } inner || ReferenceEquals(inner, _inputMethodClient)) return;
		if (_inputMethodClient?.Inner != inner) {
			_inputMethodClient?.Dispose();
			_inputMethodClient = new RichInputMethodClient(this, inner);
		}
		e.Client = _inputMethodClient;
	}

	/// <summary>
	/// Forwards everything to the inner client and relays its events. Once disposed, it reports
	/// empty values and ignores writes.
	/// </summary>
	private sealed class RichInputMethodClient : TextInputMethodClient, IDisposable {
		private readonly RichTextBox _owner;
		private bool _disposed;

		public RichInputMethodClient(RichTextBox owner, TextInputMethodClient inner) {
			_owner = owner;
			Inner = inner;
			inner.TextViewVisualChanged += OnVisualChanged;
			inner.CursorRectangleChanged += OnCursorChanged;
			inner.SurroundingTextChanged += OnTextChanged;
			inner.SelectionChanged += OnSelectionChanged;
			inner.ResetRequested += OnResetRequested;
			inner.InputPaneActivationRequested += OnInputPaneRequested;
		}

		public TextInputMethodClient Inner { get; }

		public override Visual TextViewVisual => _disposed ? _owner : Inner.TextViewVisual;
		public override bool SupportsPreedit => !_disposed && Inner.SupportsPreedit;
		public override bool SupportsSurroundingText => !_disposed && Inner.SupportsSurroundingText;
		public override string SurroundingText => _disposed ? string.Empty : Inner.SurroundingText;
		public override Rect CursorRectangle => _disposed ? default : Inner.CursorRectangle;
		public override TextSelection Selection {
			get => _disposed ? default : Inner.Selection;
			// Selection changes from the input method are accepted only when an edit may start,
			// and they open a composition.
			set { if (!_disposed && _owner.CanStartInputMethodEdit()) { Inner.Selection = value; _owner.BeginNativeComposition(); } }
		}

		public override void SetPreeditText(string? preeditText) => SetPreeditText(preeditText, null);

		/// <summary>
		/// An empty preedit ends the composition unless a Windows start is being skipped. Non-empty
		/// preedit opens a composition, deletes any selection, then forwards, all in native scopes
		/// so the changes are replayed.
		/// </summary>
		public override void SetPreeditText(string? preeditText, int? cursorPos) {
			if (_disposed || _owner._nativeComposition is { IsCompleted: true }) { if (!_disposed) _owner.RejectStaleComposition(); return; }
			if (string.IsNullOrEmpty(preeditText)) {
				_owner.RunNativeInput(Key.None, () => Inner.SetPreeditText(preeditText, cursorPos));
				if (_owner._skipWindowsStartClear) _owner._skipWindowsStartClear = false;
				else _owner.EndNativeComposition(false);
				if (_owner._windowsCompositionEnding) { _owner._windowsCompositionEnding = false; _owner._discardNativeInput = false; }
				return;
			}
			if (!_owner.CanStartInputMethodEdit()) return;
			_owner._skipWindowsStartClear = false;
			_owner.BeginNativeComposition();
			if (!string.IsNullOrEmpty(preeditText) && _owner.SelectionStart != _owner.SelectionEnd) _owner.RunNativeInput(Key.None, () => _owner.SelectedText = string.Empty);
			_owner.RunNativeInput(Key.None, () => Inner.SetPreeditText(preeditText, cursorPos));
		}

		/// <summary>
		/// Finishes pending input-method work before a context-menu action runs on the inner
		/// client.
		/// </summary>
		public override void ExecuteContextMenuAction(ContextMenuAction action) {
			if (_disposed || (_owner._nativeComposition is { IsCompleted: true })) { if (!_disposed) _owner.RejectStaleComposition(); return; }
			_owner.FinishInputMethodForCommand();
			Inner.ExecuteContextMenuAction(action);
		}

		private void OnVisualChanged(object? sender, EventArgs e) => RaiseTextViewVisualChanged();
		private void OnCursorChanged(object? sender, EventArgs e) => RaiseCursorRectangleChanged();
		private void OnTextChanged(object? sender, EventArgs e) => RaiseSurroundingTextChanged();
		private void OnSelectionChanged(object? sender, EventArgs e) => RaiseSelectionChanged();
		private void OnResetRequested(object? sender, EventArgs e) => RequestReset();
		private void OnInputPaneRequested(object? sender, EventArgs e) => RaiseInputPaneActivationRequested();

		/// <summary>
		/// Unsubscribes from the inner client and clears its preedit text; repeated calls return
		/// early.
		/// </summary>
		public void Dispose() {
			if (_disposed) return; _disposed = true;
			Inner.TextViewVisualChanged -= OnVisualChanged; Inner.CursorRectangleChanged -= OnCursorChanged; Inner.SurroundingTextChanged -= OnTextChanged; Inner.SelectionChanged -= OnSelectionChanged; Inner.ResetRequested -= OnResetRequested; Inner.InputPaneActivationRequested -= OnInputPaneRequested;
			Inner.SetPreeditText(null, null);
		}
	}
}
