/*
 * Computes layer orderings of scene elements, with higher ZIndex first and equal ZIndex values
 * kept in their input order. Both move methods work on that top-to-bottom list. They move a single
 * element, or every element sharing its GroupId, as one block. They return the new order reversed
 * to bottom-to-top, or null when the move is invalid or changes nothing.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

internal static class ElementLayerOrder
{
    /// <summary>
    /// Pairing each element with its index gives a stable tiebreak: ZIndex values 2, 5, 2 yield the
    /// 5 first, then the two 2s in input order.
    /// </summary>
    internal static IEnumerable<SceneElement> TopToBottom(IReadOnlyList<SceneElement> elements) =>
        elements.Select((element, index) => (element, index))
            .OrderByDescending(item => item.element.ZIndex)
            .ThenBy(item => item.index)
            .Select(item => item.element);

    internal static SceneElement[]? Move(IReadOnlyList<SceneElement> elements, int sourceIndex, int targetIndex)
    {
        var ordered = TopToBottom(elements).ToList();
        // targetIndex may equal Count, meaning the slot after the last element.
        if (sourceIndex < 0 || sourceIndex >= ordered.Count || targetIndex < 0 || targetIndex > ordered.Count) return null;
        var source = ordered[sourceIndex];
        var moved = source.GroupId is null
            ? new[] { source }
            : ordered.Where(element => element.GroupId == source.GroupId).ToArray();
        var movedSet = moved.ToHashSet();
        // Dropping onto a member of the moving block is refused.
        if (targetIndex < ordered.Count && movedSet.Contains(ordered[targetIndex])) return null;
        // targetIndex counts positions in the full list, so each moved element above it shifts the
        // slot up by one once the block is taken out; moving index 0 to 3 in four elements gives
        // 2.
        var adjustedTarget = targetIndex;
        for (var index = 0; index < targetIndex; index++)
            if (movedSet.Contains(ordered[index])) adjustedTarget--;
        var reordered = ordered.Where(element => !movedSet.Contains(element)).ToList();
        // A grouped element in the target slot sends the block before the first remaining member
        // of that group, so the block never lands inside it.
        if (targetIndex < ordered.Count && ordered[targetIndex].GroupId is { } targetGroup)
        {
            var groupTarget = reordered.FindIndex(element => element.GroupId == targetGroup);
            if (groupTarget >= 0) adjustedTarget = groupTarget;
        }
        reordered.InsertRange(Math.Clamp(adjustedTarget, 0, reordered.Count), moved);
        // An unchanged order yields null; otherwise the list is reversed to bottom-to-top.
        return reordered.SequenceEqual(ordered) ? null : reordered.AsEnumerable().Reverse().ToArray();
    }

    internal static SceneElement[]? MoveRelative(IReadOnlyList<SceneElement> elements, SceneElement source, SceneElement target, bool after)
    {
        var ordered = TopToBottom(elements).ToList();
        var sourceIndex = ordered.IndexOf(source);
        var targetIndex = ordered.IndexOf(target);
        // Moving an element relative to itself or to a member of its own group is refused.
        if (sourceIndex < 0 || targetIndex < 0 || ReferenceEquals(source, target)
            || (source.GroupId is not null && source.GroupId == target.GroupId)) return null;
        var moved = source.GroupId is null
            ? new[] { source }
            : ordered.Where(element => element.GroupId == source.GroupId).ToArray();
        var movedSet = moved.ToHashSet();
        var reordered = ordered.Where(element => !movedSet.Contains(element)).ToList();
        targetIndex = reordered.IndexOf(target);
        // Grouped targets place the block before the group's first member or after its last,
        // keeping the group contiguous.
        if (target.GroupId is { } group)
            targetIndex = after
                ? reordered.FindLastIndex(element => element.GroupId == group)
                : reordered.FindIndex(element => element.GroupId == group);
        reordered.InsertRange(targetIndex + (after ? 1 : 0), moved);
        return reordered.SequenceEqual(ordered) ? null : reordered.AsEnumerable().Reverse().ToArray();
    }

}
