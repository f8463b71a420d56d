using System.Collections.Generic;
using CallaVia.Studio.Domain.Interfaces;

namespace CallaVia.Studio.Services;

/// <summary>
/// Interface for centralized slide operations.
/// </summary>
public interface ISlideOperationsService
{
    /// <summary>
    /// Clears all elements from the current slide.
    /// </summary>
    void ClearCurrentSlideElements();

    /// <summary>
    /// Adds elements to the current slide.
    /// </summary>
    void AddElementsToCurrentSlide(IEnumerable<ISlideElement> elements);

    /// <summary>
    /// Gets the currently selected elements from the active slide.
    /// </summary>
    /// <returns>Enumerable of selected elements.</returns>
    IEnumerable<ISlideElement> GetSelectedElements();

    /// <summary>
    /// Performs undo operation on the current slide.
    /// </summary>
    void Undo();

    /// <summary>
    /// Performs redo operation on the current slide.
    /// </summary>
    void Redo();

    /// <summary>
    /// Toggles teleprompter clones for the current slide.
    /// </summary>
    void ToggleTeleprompters();
}
