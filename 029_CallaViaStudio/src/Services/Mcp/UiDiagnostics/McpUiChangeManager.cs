/*
 * Tracks temporary UI edits made on the UI thread and undoes them: property values set at
 * animation priority, which are held through the lease returned by SetValue, and pseudo-class
 * toggles. Each edit is a Change keyed by a node and a property or pseudo-class name, with at most
 * 64 live at once. A Change subscribes to its node and window and releases itself when the
 * DataContext or item content changes, when the node detaches, or when the window closes. Release
 * undoes the edit and records cleanup failures as codes instead of throwing. Reset, Dispose and
 * these events all share that one release path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal sealed class McpUiChangeManager : IDisposable {
    /// <summary>
    /// Caps both the number of live changes and the number of stored cleanup error codes.
    /// </summary>
    internal const int Capacity = 64;
    private readonly List<Change> _changes = [];
    private readonly List<string> _cleanupErrors = [];
    private bool _disposed;

    internal int Count => _changes.Count;
    /// <summary>
    /// Returns a copy; the list is cleared only at the start of Reset, so it also holds failures
    /// from event-driven releases since then.
    /// </summary>
    internal string[] LastCleanupErrors => _cleanupErrors.ToArray();

    internal void CheckCapacity(AvaloniaObject node, object key) {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The node must be a Visual whose top level is visible; this also guarantees the later
        // StyledElement cast in Add succeeds.
        if (node is not Visual visual || TopLevel.GetTopLevel(visual) is not { IsVisible: true }) {
            throw new ChangeException("UI_CHANGE_TARGET_UNATTACHED");
        }
        // At 64 changes a new key is refused, but a key already tracked on this node passes,
        // because it reuses or replaces its slot.
        if (_changes.Count >= Capacity && Find(node, key) == null) {
            throw new ChangeException("UI_CHANGE_LIMIT");
        }
    }

    internal void SetTemporary(AvaloniaObject node, AvaloniaProperty property, object value, Action? beforeApply = null) {
        CheckCapacity(node, property);
        // Undoes any earlier temporary value for the same property, so each node and property pair
        // holds at most one lease.
        ReleaseProperty(node, property);
        // Runs the checks again on the state the release left behind, before anything new is
        // recorded.
        CheckCapacity(node, property);
        beforeApply?.Invoke();
        var change = Add(node, property);
        try {
            var lease = node.SetValue(property, value, BindingPriority.Animation)
                        ?? throw new ChangeException("UI_TEMPORARY_LEASE_UNAVAILABLE");
            // SetValue can raise PropertyChanged, which may release this change at once, for
            // example when the property is DataContext. The new lease is then disposed instead of
            // being kept.
            if (change.Released) {
                DisposeLease(lease);
            } else {
                change.Lease = lease;
            }
        } catch {
            // A failed SetValue leaves no tracked entry behind.
            Release(change);
            throw;
        }
    }

    internal void SetPseudoClass(StyledElement node, string name, bool active) {
        CheckCapacity(node, name);
        var existing = Find(node, name);
        if (existing == null) {
            existing = Add(node, name);
            // Captured only when the entry is first created, so repeated toggles still restore the
            // state the node had before the first one.
            existing.PreviousPseudoClass = node.Classes.Contains(name);
        }
        existing.AppliedPseudoClass = active;
        try {
            ApplyPseudoClass(node, name, active);
        } catch {
            Release(existing);
            throw;
        }
    }

    internal void ReleaseProperty(AvaloniaObject node, AvaloniaProperty property) {
        Dispatcher.UIThread.VerifyAccess();
        if (Find(node, property) is { } change) Release(change);
    }

    /// <summary>
    /// With a null node, every change is released. Otherwise only changes whose node is still alive
    /// and is that same instance are released. Returns how many were released.
    /// </summary>
    internal int Reset(AvaloniaObject? node = null) {
        Dispatcher.UIThread.VerifyAccess();
        _cleanupErrors.Clear();
        // Materialized first because Release removes entries from _changes during the loop.
        var targeted = _changes
            .Where(change => node is null || change.Node.TryGetTarget(out var target) && ReferenceEquals(node, target))
            .ToArray();
        foreach (var change in targeted) Release(change);
        return targeted.Length;
    }

    public void Dispose() {
        Dispatcher.UIThread.VerifyAccess();
        // Idempotent; once set, CheckCapacity and so both setters throw ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        foreach (var change in _changes.ToArray()) Release(change);
    }

    /// <summary>
    /// Keys compare with Equals, nodes by reference; an entry whose node was collected never
    /// matches.
    /// </summary>
    private Change? Find(AvaloniaObject node, object key) =>
        _changes.FirstOrDefault(change => Equals(change.Key, key) && change.Node.TryGetTarget(out var target)
                                          && ReferenceEquals(target, node));

    private Change Add(AvaloniaObject node, object key) {
        var change = new Change(this, (StyledElement)node, key);
        _changes.Add(change);
        return change;
    }

    private void Release(Change change) {
        Dispatcher.UIThread.VerifyAccess();
        // The flag makes release idempotent, since a detach, a property change and a window close
        // can all fire for one change.
        if (change.Released) return;
        change.Released = true;
        _changes.Remove(change);
        var lease = change.Lease;
        change.Lease = null;
        try {
            change.Unsubscribe();
        } catch (Exception error) {
            AddCleanupError(error.GetType().Name);
        }
        if (lease != null) DisposeLease(lease);
        // Only pseudo-class entries have string keys. Properties use AvaloniaProperty keys.
        if (change.Key is string name && change.Node.TryGetTarget(out var node)) {
            try {
                // Restores the previous state only if the class is still as this manager left it.
                // If something else changed it meanwhile, that state is kept and a code is
                // recorded.
                if (node.Classes.Contains(name) == change.AppliedPseudoClass) {
                    ApplyPseudoClass(node, name, change.PreviousPseudoClass);
                } else {
                    AddCleanupError("UI_PSEUDO_CLASS_CHANGED_EXTERNALLY");
                }
            } catch (Exception error) {
                AddCleanupError(error.GetType().Name);
            }
        }
    }

    private void DisposeLease(IDisposable lease) {
        try {
            lease.Dispose();
        } catch (Exception error) {
            AddCleanupError(error.GetType().Name);
        }
    }

    private void AddCleanupError(string code) {
        // Extra errors beyond 64 are dropped silently.
        if (_cleanupErrors.Count < Capacity) _cleanupErrors.Add(code);
    }

    private static void ApplyPseudoClass(StyledElement node, string name, bool active) {
        // Adding and removing pseudo-classes goes through the IPseudoClasses interface of Classes.
        IPseudoClasses classes = node.Classes;
        if (active) {
            classes.Add(name);
        } else {
            classes.Remove(name);
        }
    }

    /// <summary>
    /// The code doubles as the exception message and is exposed for callers to report.
    /// </summary>
    internal sealed class ChangeException(string code) : InvalidOperationException(code) {
        internal string Code { get; } = code;
    }

    private sealed class Change {
        private readonly McpUiChangeManager _owner;
        /// <summary>
        /// Set only when the node's top level is a Window. Other top levels get no close hook.
        /// </summary>
        private readonly WeakReference<Window>? _window;

        internal Change(McpUiChangeManager owner, StyledElement node, object key) {
            _owner = owner;
            Node = new WeakReference<StyledElement>(node);
            Key = key;
            node.PropertyChanged += OnPropertyChanged;
            node.DetachedFromLogicalTree += OnLogicalDetached;
            if (node is Visual visual) visual.DetachedFromVisualTree += OnVisualDetached;
            if (node is Visual attachedVisual && TopLevel.GetTopLevel(attachedVisual) is Window window) {
                _window = new WeakReference<Window>(window);
                window.Closed += OnClosed;
            }
        }
        internal WeakReference<StyledElement> Node { get; }
        internal object Key { get; }
        internal IDisposable? Lease { get; set; }
        internal bool PreviousPseudoClass { get; set; }
        internal bool AppliedPseudoClass { get; set; }
        internal bool Released { get; set; }

        private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args) {
            // Besides DataContext, a ListBoxItem's Content or a TreeViewItem's Header changing
            // also ends the change, so the edit does not stay on a container that now shows
            // different data.
            if (args.Property == StyledElement.DataContextProperty
                || sender is ListBoxItem && args.Property == ContentControl.ContentProperty
                || sender is TreeViewItem && args.Property == HeaderedItemsControl.HeaderProperty) {
                _owner.Release(this);
            }
        }

        private void OnLogicalDetached(object? sender, LogicalTreeAttachmentEventArgs args) => _owner.Release(this);
        private void OnVisualDetached(object? sender, VisualTreeAttachmentEventArgs args) => _owner.Release(this);
        private void OnClosed(object? sender, EventArgs args) => _owner.Release(this);

        /// <summary>
        /// Runs while the node is still alive; a collected node or window needs no unsubscribing.
        /// </summary>
        internal void Unsubscribe() {
            if (Node.TryGetTarget(out var node)) {
                node.PropertyChanged -= OnPropertyChanged;
                node.DetachedFromLogicalTree -= OnLogicalDetached;
                if (node is Visual visual) visual.DetachedFromVisualTree -= OnVisualDetached;
            }
            if (_window != null && _window.TryGetTarget(out var window)) window.Closed -= OnClosed;
        }
    }
}
