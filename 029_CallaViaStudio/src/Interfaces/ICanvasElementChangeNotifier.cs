using System;

namespace CallaVia.Studio.Interfaces;

/// <summary>
/// Defines the type of change that occurred in a canvas.
/// </summary>
public enum CanvasChangeType
{
    /// <summary>
    /// Single-element change kinds; the Multiple* members below cover the same actions applied to
    /// several elements at once.
    /// </summary>
    ElementAdded,
    ElementRemoved,
    ElementModified,
    ElementMoved,
    ElementScaled,
    ElementsCleared,
    // Batch operation types
    MultipleElementsAdded,
    MultipleElementsRemoved,
    MultipleElementsMoved,
    MultipleElementsScaled,
    /// <summary>
    /// A mixed set of changes sent as one notification, so listeners cannot tell which specific
    /// change types it contains.
    /// </summary>
    BatchUpdate
}

/// <summary>
/// Interface for classes that can notify when canvas elements change.
/// </summary>
public interface ICanvasElementChangeNotifier
{
    /// <summary>
    /// Occurs when elements in the canvas are modified.
    /// </summary>
    event EventHandler<CanvasElementChangeEventArgs>? ElementsChanged;
}
