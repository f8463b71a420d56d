/*
 * Gives Avalonia UI objects string ids and turns an id back into its object only while the object
 * still sits where it was when the id was issued. GetId and Resolve share two indexes over the
 * same Entry records: a weak table from object to entry, and a dictionary from id to entry. A FIFO
 * queue of ids keeps the dictionary at no more than Capacity entries. Each Entry keeps weak
 * references to the node, its root, its immediate parent and its container identity, and listens
 * for detach and identity-changing property events. CurrentFailure compares that snapshot with the
 * live tree, and every public method first checks that it runs on the UI thread.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal sealed class McpUiNodeRegistry
{
    private readonly Func<IReadOnlyList<AvaloniaObject>> _roots;
    /// <summary>
    /// Caps the number of live ids at 8192 and also bounds the parent walk in FindRoot.
    /// </summary>
    private const int Capacity = 8192;
    private readonly string _session;
    /// <summary>
    /// Keyed weakly, so a registered node can still be garbage collected; a repeated GetId on the
    /// same live node finds its entry here.
    /// </summary>
    private readonly ConditionalWeakTable<AvaloniaObject, Entry> _identities;
    private readonly Dictionary<string, Entry> _entries;
    /// <summary>
    /// Ids in issue order; it can still hold ids that Resolve already removed from _entries, and
    /// those count toward Capacity until they are dequeued.
    /// </summary>
    private readonly Queue<string> _insertionOrder;
    private long _sequence;

    public McpUiNodeRegistry(Func<IReadOnlyList<AvaloniaObject>> roots)
    {
        _roots = roots;
        // A fresh prefix for each instance, so ids from different registries never coincide even
        // though each one counts from 1.
        _session = Guid.NewGuid().ToString("N");
        _identities = new();
        _entries = new(StringComparer.Ordinal);
        _insertionOrder = [];
        // Reported until the first failed Resolve overwrites it.
        LastResolutionFailure = "unknown";
    }

    internal string Session => _session;

    internal string LastResolutionFailure { get; private set; }

    /// <summary>
    /// These are the same properties ContainerIdentity reads: DataContext on any element, Content
    /// on a ListBoxItem and Header on a TreeViewItem. A change means the same object now stands for
    /// different content, so Entry.OnPropertyChanged invalidates its id.
    /// </summary>
    internal static bool InvalidatesContainerIdentity(object? sender, AvaloniaProperty property)
        => property == StyledElement.DataContextProperty ||
           (sender is ListBoxItem && property == ContentControl.ContentProperty) ||
           (sender is TreeViewItem && property == HeaderedItemsControl.HeaderProperty);

    internal string GetId(AvaloniaObject node)
    {
        Dispatcher.UIThread.VerifyAccess();
        // The existing id is reused only if its entry is still in _entries (not evicted or dropped
        // by Resolve) and the snapshot still matches the live tree.
        if (_identities.TryGetValue(node, out var entry) && _entries.ContainsKey(entry.Id) &&
            IsCurrent(node, entry))
        {
            return entry.Id;
        }
        // Otherwise the node gets a new id. The old entry is unhooked from its events with the
        // reason it went stale, or "id-evicted" when it was still current but no longer in
        // _entries.
        _identities.Remove(node);
        entry?.Unsubscribe(CurrentFailure(node, entry!) ?? "id-evicted");
        // Evicts oldest first until there is room: with 8192 ids queued, one is dequeued before
        // the new one is added. Dequeued ids that Resolve already removed only shrink the queue.
        while (_insertionOrder.Count >= Capacity && _insertionOrder.TryDequeue(out var staleId))
        {
            if (_entries.Remove(staleId, out var stale))
            {
                stale.Unsubscribe();
            }
        }
        // Ids look like "<session>:1", "<session>:2"; _sequence is not reset, not even by Reset,
        // so an instance never issues the same id twice.
        var id = string.Create(CultureInfo.InvariantCulture, $"{_session}:{++_sequence}");
        // The snapshot taken here is what CurrentFailure later compares against.
        entry = new Entry(id, node, FindRoot(node), ImmediateParent(node), ContainerIdentity(node));
        _identities.Add(node, entry);
        _entries.Add(id, entry);
        _insertionOrder.Enqueue(id);
        return id;
    }

    internal AvaloniaObject? Resolve(string id)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Succeeds only if the id is known, the node has not been collected, and it still passes
        // every CurrentFailure check.
        if (_entries.TryGetValue(id, out var entry) &&
            entry.Node.TryGetTarget(out var node) && IsCurrent(node, entry))
        {
            return node;
        }
        // A failed id is dropped at once, so resolving it a second time reports
        // "unknown-or-expired-id" instead of the first reason.
        if (_entries.Remove(id, out var stale))
        {
            // The reason is "collected" when the weak node reference is dead; otherwise it is the
            // first failing check.
            LastResolutionFailure = stale.Node.TryGetTarget(out var staleNode)
                ? CurrentFailure(staleNode, stale) ?? "unknown"
                : "collected";
            stale.Unsubscribe();
        }
        else
        {
            LastResolutionFailure = "unknown-or-expired-id";
        }
        return null;
    }

    internal void Reset()
    {
        // Removes every id and unhooks every entry's handlers, so ids issued earlier resolve to
        // null afterwards; _session and _sequence are kept.
        Dispatcher.UIThread.VerifyAccess();
        foreach (var entry in _entries.Values)
        {
            entry.Unsubscribe();
        }
        _entries.Clear();
        _identities.Clear();
        _insertionOrder.Clear();
    }

    private bool IsCurrent(AvaloniaObject node, Entry entry) => CurrentFailure(node, entry) is null;

    /// <summary>
    /// Runs its checks in order and returns the first failing reason, or null when the id still
    /// points to the same place. A failure means an event already invalidated the entry, the root
    /// was collected, the node now has a different root or immediate parent, the root is missing
    /// from the callback's active roots, or the container identity is a different object.
    /// </summary>
    private string? CurrentFailure(AvaloniaObject node, Entry entry)
    {
        if (entry.Invalidated)
        {
            return entry.InvalidationReason ?? "invalidated";
        }
        if (!entry.Root.TryGetTarget(out var root))
        {
            return "root-collected";
        }
        if (!ReferenceEquals(FindRoot(node), root))
        {
            return "root-changed";
        }
        if (!entry.MatchesParent(ImmediateParent(node)))
        {
            return "parent-changed";
        }
        if (!_roots().Any(candidate => ReferenceEquals(candidate, root)))
        {
            return "root-not-active";
        }
        if (entry.Invalidated)
        {
            return entry.InvalidationReason ?? "invalidated";
        }
        var container = ContainerIdentity(node);
        // A null snapshot requires the live value to be null as well; otherwise the same object
        // must come back, so an equal but distinct object still counts as changed.
        if (!(entry.Container is null
            ? container is null
            : entry.Container.TryGetTarget(out var expected) && ReferenceEquals(container, expected)))
        {
            return "container-changed";
        }
        return null;
    }

    /// <summary>
    /// List and tree item containers are keyed by what they display, other styled elements by
    /// DataContext, and any other node by null.
    /// </summary>
    private static object? ContainerIdentity(AvaloniaObject node)
        => node is ListBoxItem item ? item.Content : node is TreeViewItem tree
            ? tree.Header : (node as StyledElement)?.DataContext;

    /// <summary>
    /// Walks upward, preferring the visual parent and falling back to the logical parent, and stops
    /// at the first TopLevel or at a node with no parent. After 8192 steps it returns wherever it
    /// has reached.
    /// </summary>
    private static AvaloniaObject FindRoot(AvaloniaObject node)
    {
        var current = node;
        for (var depth = Capacity; depth > 0; depth--)
        {
            if (current is TopLevel)
            {
                break;
            }
            var parent = (current as Visual)?.GetVisualParent() ?? (current as Avalonia.LogicalTree.ILogical)?.LogicalParent as AvaloniaObject;
            if (parent is null)
            {
                break;
            }
            current = parent;
        }
        return current;
    }

    /// <summary>
    /// The same parent rule as FindRoot, taken for one step only.
    /// </summary>
    private static AvaloniaObject? ImmediateParent(AvaloniaObject node)
        => (node as Visual)?.GetVisualParent() ?? (node as Avalonia.LogicalTree.ILogical)?.LogicalParent as AvaloniaObject;

    /// <summary>
    /// Refers to the node, root, parent and container only through weak references, so an entry
    /// does not keep any of them alive.
    /// </summary>
    private sealed class Entry
    {
        internal Entry(string id, AvaloniaObject node, AvaloniaObject root,
            AvaloniaObject? parent, object? container)
        {
            Id = id;
            Node = new(node);
            Root = new(root);
            Parent = parent is null ? null : new(parent);
            Container = container is null ? null : new(container);
            // With these subscriptions the entry marks itself invalid as soon as the node detaches
            // or its identity property changes, before any later CurrentFailure check runs.
            node.PropertyChanged += OnPropertyChanged;
            if (node is Visual visual)
            {
                visual.DetachedFromVisualTree += OnDetached;
            }
        }

        internal string Id { get; }
        internal WeakReference<AvaloniaObject> Node { get; }
        internal WeakReference<AvaloniaObject> Root { get; }
        internal WeakReference<AvaloniaObject>? Parent { get; }
        internal WeakReference<object>? Container { get; }
        internal bool Invalidated { get; private set; }
        internal string? InvalidationReason { get; private set; }

        /// <summary>
        /// A null snapshot matches only a null parent; otherwise the parent must be the same
        /// object, compared by reference, and still alive.
        /// </summary>
        internal bool MatchesParent(AvaloniaObject? parent)
            => Parent is not null ? Parent.TryGetTarget(out var previous) && ReferenceEquals(parent, previous) : parent is null;

        private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
        {
            if (InvalidatesContainerIdentity(sender, args.Property))
            {
                InvalidationReason = "container-identity-property-changed";
                Unsubscribe();
            }
        }

        private void OnDetached(object? sender, VisualTreeAttachmentEventArgs args)
        {
            InvalidationReason = "detached";
            Unsubscribe();
        }

        /// <summary>
        /// Marks the entry invalid even when the node is already collected. An explicit reason
        /// replaces the recorded one, while null keeps it; calling again only re-marks the entry
        /// and removes handlers that are already gone.
        /// </summary>
        internal void Unsubscribe(string? reason = null)
        {
            InvalidationReason = reason ?? InvalidationReason;
            Invalidated = true;
            if (!Node.TryGetTarget(out var node))
            {
                return;
            }
            node.PropertyChanged -= OnPropertyChanged;
            if (node is Visual visual)
            {
                visual.DetachedFromVisualTree -= OnDetached;
            }
        }
    }
}
