namespace CallaVia.Studio.Engine.SceneGraph;

/// <summary>
/// Represents a single layer within a FlowScene, allowing for composition of visual and audio elements
/// with individual control over their visibility and opacity.
/// </summary>
public sealed class SceneLayer
{
    /// <summary>
    /// Index of this layer within the flow scene, which determines its rendering order.
    /// </summary>
    public int Index { get; }
    /// <summary>
    /// Display name for this layer.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Opacity of the layer, ranging from 0.0 (fully transparent) to 1.0 (fully opaque).
    /// </summary>
    public float Opacity { get; set; } = 1.0f;

    /// <summary>
    /// Volume level for this layer's audio content.
    /// </summary>
    public float Volume { get; set; } = 1.0f;

    /// <summary>
    /// Controls whether this layer is visible (true) or hidden (false).
    /// </summary>
    public bool Visible { get; set; } = true;

    /// <summary>
    /// Immutable items published to playback/export.
    /// </summary>
    private volatile SceneItem[] _items = [];

    /// <summary>
    /// Initializes a new instance of the SceneLayer class with the specified layer index.
    /// </summary>
    /// <param name="index">The index of this layer.</param>
    public SceneLayer(int index, string name)
    {
        Index = index;
        Name = name;
    }

    /// <summary>
    /// Gets the currently published, lock-free render snapshot.
    /// </summary>
    public SceneItem[] GetItems() => _items;

    /// <summary>
    /// Bulk-replaces item contents as one stable render snapshot (used by undo/redo).
    /// </summary>
    public void ReplaceItems(SceneItem[] newItems)
    {
        foreach (SceneItem item in newItems)
        {
            item.LayerIndex = Index;
        }

        // Sorting happens in place on the caller's array, which then becomes the published
        // snapshot, so the caller must not change that array afterwards.
        StableSortByZIndex(newItems);
        // Readers take this reference with no lock, so every snapshot is fully built before this
        // one reference write.
        _items = newItems;
    }

    /// <summary>
    /// Adds a scene item to this layer by publishing a new immutable snapshot.
    /// </summary>
    /// <param name="item">The SceneItem instance to be added.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="item"/> is null.</exception>
    public void AddItem(SceneItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        SceneItem[] preparedItems = PrepareAddItem(item);
        CommitPreparedItems(preparedItems);
    }

    internal SceneItem[] PrepareAddItem(SceneItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The layer index is set before the item appears in any published snapshot.
        item.LayerIndex = Index;
        SceneItem[] currentItems = _items;
        SceneItem[] newItems = new SceneItem[currentItems.Length + 1];
        int insertIndex = currentItems.Length;
        // Scanning back only past items with a strictly greater ZIndex puts a new item after any
        // it ties with. For example, with ZIndex values 1, 2, 2, 5, a new item at 2 lands at index
        // 3.
        while (insertIndex > 0 && currentItems[insertIndex - 1].ZIndex > item.ZIndex)
        {
            insertIndex--;
        }

        if (insertIndex > 0)
        {
            Array.Copy(currentItems, 0, newItems, 0, insertIndex);
        }

        newItems[insertIndex] = item;
        if (insertIndex < currentItems.Length)
        {
            Array.Copy(
                currentItems,
                insertIndex,
                newItems,
                insertIndex + 1,
                currentItems.Length - insertIndex);
        }
        return newItems;
    }

    /// <summary>
    /// Prepares a replacement snapshot containing the provided item instance.
    /// The published item is updated but retains its stable scene identity.
    /// </summary>
    internal SceneItem[] PrepareReplaceItem(int itemId, SceneItem replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);

        SceneItem[] currentItems = _items;
        int index = -1;
        for (int i = 0; i < currentItems.Length; i++)
        {
            if (currentItems[i].Id == itemId)
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            throw new InvalidOperationException(
                $"Scene item ID {itemId} is not published in layer {Name}.");
        }

        replacement.LayerIndex = Index;
        // The array is cloned because the current snapshot may be in use by a reader and has to
        // stay untouched.
        SceneItem[] preparedItems = (SceneItem[])currentItems.Clone();
        preparedItems[index] = replacement;
        // The sort runs again because the replacement may carry a different ZIndex than the item
        // it stands in for.
        StableSortByZIndex(preparedItems);
        return preparedItems;
    }

    /// <summary>
    /// Publishes a prepared snapshot.
    /// </summary>
    internal void CommitPreparedItems(SceneItem[] preparedItems)
    {
        ArgumentNullException.ThrowIfNull(preparedItems);
        _items = preparedItems;
    }

    /// <summary>
    /// Re-sorts published items by ZIndex and publishes the sorted snapshot.
    /// </summary>
    internal void ResortItems()
    {
        SceneItem[] currentItems = _items;
        // An empty or single-item snapshot is already sorted, so nothing is published.
        if (currentItems.Length < 2)
        {
            return;
        }

        SceneItem[] sortedItems = (SceneItem[])currentItems.Clone();
        StableSortByZIndex(sortedItems);
        _items = sortedItems;
    }

    /// <summary>
    /// Stable insertion sort preserves insertion order for ties. Collections are small and mostly sorted.
    /// </summary>
    private static void StableSortByZIndex(SceneItem[] items)
    {
        for (int i = 1; i < items.Length; i++)
        {
            SceneItem pivot = items[i];
            int j = i - 1;
            // Strict ">" keeps items with equal ZIndex in the order they had before, which is what
            // makes the sort stable.
            while (j >= 0 && items[j].ZIndex > pivot.ZIndex)
            {
                items[j + 1] = items[j];
                j--;
            }

            items[j + 1] = pivot;
        }
    }

    /// <summary>
    /// Removes an item from the layer.
    /// </summary>
    /// <param name="itemId">The unique identifier of the item to remove.</param>
    /// <returns>True if the item was successfully removed; otherwise, false.</returns>
    public bool RemoveItem(int itemId)
    {
        SceneItem[]? preparedItems = PrepareRemoveItem(itemId);
        if (preparedItems is null)
        {
            return false;
        }

        _items = preparedItems;
        return true;
    }

    internal SceneItem[]? PrepareRemoveItem(int itemId)
    {
        SceneItem[] currentItems = _items;
        int index = -1;
        for (int i = 0; i < currentItems.Length; i++)
        {
            if (currentItems[i].Id == itemId)
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            return null;
        }

        // The new array is one shorter, so the second copy moves the tail down over the removed
        // slot.
        SceneItem[] newItems = new SceneItem[currentItems.Length - 1];
        if (index > 0)
        {
            Array.Copy(currentItems, 0, newItems, 0, index);
        }

        if (index < newItems.Length)
        {
            Array.Copy(
                currentItems,
                index + 1,
                newItems,
                index,
                newItems.Length - index);
        }
        return newItems;
    }

    public SceneItem? FindItem(int itemId)
    {
        SceneItem[] currentItems = _items;
        for (int i = 0; i < currentItems.Length; i++)
        {
            if (currentItems[i].Id == itemId)
            {
                return currentItems[i];
            }
        }

        return null;
    }
}
