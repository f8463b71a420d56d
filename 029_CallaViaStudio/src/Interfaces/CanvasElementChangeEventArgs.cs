using System;
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Interfaces;

namespace CallaVia.Studio.Interfaces;

/// <summary>
/// Event details describing a change to one or more canvas elements.
/// Supports multi-element operations, undo/redo, and persistence.
/// </summary>
public sealed class CanvasElementChangeEventArgs : EventArgs
{
    /// <summary>
    /// Type of modification applied to the element(s).
    /// </summary>
    public CanvasChangeType ChangeType { get; }

    /// <summary>
    /// Collection of elements affected by this change (can be empty for general events).
    /// For backward compatibility, Element property provides access to the first element.
    /// </summary>
    public IReadOnlyList<ISlideElement> AffectedElements { get; }

    /// <summary>
    /// Total count of elements currently on canvas when event was raised.
    /// Useful for UI updates and state management.
    /// </summary>
    public int TotalElementCount { get; }

    /// <summary>
    /// Timestamp when the change occurred (UTC).
    /// Critical for ordering events in undo/redo scenarios.
    /// </summary>
    public DateTime Timestamp { get; }

    /// <summary>
    /// Creates event args for single element change (backward compatibility).
    /// </summary>
    /// <param name="changeType">Type of change</param>
    /// <param name="element">Affected element</param>
    /// <param name="totalElementCount">Total elements on canvas</param>
    public CanvasElementChangeEventArgs(
        CanvasChangeType changeType,
        ISlideElement? element,
        int totalElementCount = 0)
        : this(changeType, element != null ? new[] { element } : Array.Empty<ISlideElement>(), totalElementCount)
    {
    }

    /// <summary>
    /// Creates event args for multi-element operations.
    /// </summary>
    /// <param name="changeType">Type of change</param>
    /// <param name="elements">Elements affected by this change</param>
    /// <param name="totalElementCount">Total elements on canvas</param>
    public CanvasElementChangeEventArgs(
        CanvasChangeType changeType,
        IEnumerable<ISlideElement>? elements,
        int totalElementCount = 0)
    {
        ChangeType = changeType;
        // The elements are copied into a list, so later changes to the caller's collection don't
        // affect the event; a null argument gives an empty list.
        AffectedElements = elements?.ToList().AsReadOnly() ?? new List<ISlideElement>().AsReadOnly();
        TotalElementCount = totalElementCount;
        // The timestamp is taken at construction, not when handlers run.
        Timestamp = DateTime.UtcNow;
    }

    /// <summary>
    /// The first affected element (for backward compatibility).
    /// Use AffectedElements collection for multi-element operations.
    /// </summary>
    public ISlideElement? Element => AffectedElements.FirstOrDefault();

    /// <summary>
    /// Indicates if this event affects multiple elements.
    /// </summary>
    public bool HasMultipleElements => AffectedElements.Count > 1;

    /// <summary>
    /// Count of elements affected by this change.
    /// </summary>
    public int AffectedElementCount => AffectedElements.Count;
}
