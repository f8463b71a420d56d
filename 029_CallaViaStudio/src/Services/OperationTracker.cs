using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain.Interfaces;
using CallaVia.Studio.Interfaces;

namespace CallaVia.Studio.Services;

/// <summary>
/// Tracks canvas element operations (move, scale) and optimizes undo/redo history
/// by consolidating related operations into single commands
/// </summary>
public class OperationTracker : IDisposable
{
    private readonly InkCanvas _canvas;
    private readonly UndoRedoManager _undoRedoManager;
    
    // Current operation state
    private bool _isMoveOperation;
    private bool _isScaleOperation;
    private Point _scaleCenter;
    private System.Timers.Timer? _scaleTimer;
    private System.Timers.Timer? _moveTimer;
    private bool _disposed;
    
    // Operation consolidation
    private List<ISlideElement> _pendingMoveElements = new();
    /// <summary>
    /// Keys are element instances, so an element only matches if the same object reference is
    /// passed at completion.
    /// </summary>
    private readonly Dictionary<ISlideElement, Point> _moveStartPositions = new();
    private readonly Dictionary<ISlideElement, Rect> _scaleStartBounds = new();
    private double _accumulatedScaleFactor = 1.0;
    
    public OperationTracker(InkCanvas canvas, UndoRedoManager undoRedoManager)
    {
        _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
        _undoRedoManager = undoRedoManager ?? throw new ArgumentNullException(nameof(undoRedoManager));
        
        // Subscribe to canvas events
        _canvas.ElementsChanged += OnCanvasElementsChanged;
        
        InitializeTimers();
    }
    
    /// <summary>
    /// Starts tracking a move operation
    /// </summary>
    public void StartMoveOperation(IEnumerable<ISlideElement> elements)
    {
        if (_isMoveOperation)
            return;
            
        _isMoveOperation = true;
        _moveStartPositions.Clear();
        
        // Record starting positions
        foreach (var element in elements)
        {
            var bounds = element.GetBounds();
            _moveStartPositions[element] = new Point(bounds.X, bounds.Y);
        }
    }
    
    /// <summary>
    /// Completes the current move operation and adds it to undo history
    /// </summary>
    public void CompleteMoveOperation(IEnumerable<ISlideElement> elements)
    {
        if (!_isMoveOperation)
            return;
            
        var command = CreateMoveCommand(elements);
        if (command != null)
        {
            _undoRedoManager.AddExecutedCommand(command);
        }
        
        _isMoveOperation = false;
        _moveStartPositions.Clear();
    }
    
    /// <summary>
    /// Starts tracking a scale operation
    /// </summary>
    public void StartScaleOperation(IEnumerable<ISlideElement> elements, Point center)
    {
        if (_isScaleOperation)
            return;
            
        _isScaleOperation = true;
        _scaleCenter = center;
        _accumulatedScaleFactor = 1.0;
        _scaleStartBounds.Clear();
        
        // Record starting bounds
        foreach (var element in elements)
        {
            var bounds = element.GetBounds();
            _scaleStartBounds[element] = bounds;
        }
    }
    
    /// <summary>
    /// Accumulates scale factor changes during an active scale operation
    /// </summary>
    public void AccumulateScale(double scaleFactor)
    {
        if (!_isScaleOperation)
            return;

        // Multiplies into the running product, but canvas scale events overwrite it with a ratio
        // to the start bounds, so the two paths must not be mixed in one operation.
        _accumulatedScaleFactor *= scaleFactor;

        // Reset timer
        _scaleTimer?.Stop();
        _scaleTimer?.Start();
    }
    
    /// <summary>
    /// Completes the current scale operation and adds it to undo history
    /// </summary>
    public void CompleteScaleOperation(IEnumerable<ISlideElement> elements)
    {
        if (!_isScaleOperation)
            return;

        var command = CreateScaleCommand(elements);
        if (command != null)
        {
            _undoRedoManager.AddExecutedCommand(command);
        }

        _isScaleOperation = false;
        _scaleStartBounds.Clear();
        _accumulatedScaleFactor = 1.0;
    }

    private void InitializeTimers()
    {
        _scaleTimer = new System.Timers.Timer(300); // 300ms scale timeout
        _scaleTimer.AutoReset = false;
        // Elapsed fires on a thread-pool thread; the work is marshalled to the UI thread because
        // the canvas and element state belong to it.
        _scaleTimer.Elapsed += (_, _) =>
        {
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Re-checked on the UI thread because the operation may have been completed explicitly
            // between the timer firing and this callback running.
            if (_isScaleOperation)
                {
                // Uses the canvas selection at the moment of firing, not the elements that started
                // the scale.
                CompleteScaleOperation(_canvas.GetSelectedElements());
            }
        });
        };

        _moveTimer = new System.Timers.Timer(150); // 150ms move timeout
        _moveTimer.AutoReset = false;
        _moveTimer.Elapsed += (_, _) =>
        {
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Completes with the element list from the last move event, which may differ from
                // the set whose start positions were recorded.
                if (_isMoveOperation && _pendingMoveElements.Count > 0)
                {
                    CompleteMoveOperation(_pendingMoveElements);
                }
            });
        };
    }

    private void OnCanvasElementsChanged(object? sender, CanvasElementChangeEventArgs e)
    {
        switch (e.ChangeType)
        {
            case CanvasChangeType.ElementMoved:
            case CanvasChangeType.MultipleElementsMoved:
                HandleMoveEvent(e.AffectedElements);
                break;
                
            case CanvasChangeType.ElementScaled:
            case CanvasChangeType.MultipleElementsScaled:
                HandleScaleEvent(e.AffectedElements);
                break;
                
            // Ignore other change types as they're not move/scale operations
        }
    }
    
    private void HandleMoveEvent(IReadOnlyList<ISlideElement> elements)
    {
        if (elements.Count == 0)
            return;
            
        // Start move operation if not already started
        if (!_isMoveOperation)
        {
            // Only the first event of a burst records start positions; later events within the
            // debounce window extend the same operation.
            StartMoveOperation(elements);
        }
        
        // Schedule move completion with timeout
        ScheduleMoveCompletion(elements);
    }
    
    private void ScheduleMoveCompletion(IReadOnlyList<ISlideElement> elements)
    {
        // Replaced, not merged, so only the most recent event's elements are passed to completion.
        _pendingMoveElements = elements.ToList();
        
        // Reset timer on each move event to debounce
        _moveTimer?.Stop();
        _moveTimer?.Start();
    }
    
    private void HandleScaleEvent(IReadOnlyList<ISlideElement> elements)
    {
        if (elements.Count == 0)
            return;
            
        // Start scale operation if not already started
        if (!_isScaleOperation)
        {
            // Calculate center from first element
            var firstElement = elements.First();
            var bounds = firstElement.GetBounds();
            var center = new Point(
                bounds.X + bounds.Width / 2,
                bounds.Y + bounds.Height / 2
            );
            
            StartScaleOperation(elements, center);
        }
        
        // Calculate accumulated scale factor from bounds
        var element = elements.First();
        // Only the first element is measured; with several elements, the command applies its
        // factor to all of them.
        if (_scaleStartBounds.TryGetValue(element, out var originalBounds))
        {
            var currentBounds = element.GetBounds();
            var widthRatio = originalBounds.Width > 0 ? currentBounds.Width / originalBounds.Width : double.NaN;
            var heightRatio = originalBounds.Height > 0 ? currentBounds.Height / originalBounds.Height : double.NaN;
            // Averaging the two ratios: a 100x50 box grown to 150x50 gives (1.5 + 1.0) / 2 = 1.25.
            var scaleFactor = double.IsNaN(widthRatio) ? heightRatio
                : double.IsNaN(heightRatio) ? widthRatio
                : (widthRatio + heightRatio) / 2; // Average for uniform scaling
            
            // Update accumulated scale factor
            if (!double.IsNaN(scaleFactor))
                _accumulatedScaleFactor = scaleFactor;
        }
        
        // Schedule scale completion with timeout  
        ScheduleScaleCompletion(elements);
    }
    
    
    private void ScheduleScaleCompletion(IReadOnlyList<ISlideElement> elements)
    {
        // Reset scale timer on each scale event
        _scaleTimer?.Stop();
        _scaleTimer?.Start();
    }

    private IUndoRedoCommand? CreateMoveCommand(IEnumerable<ISlideElement> elements)
    {
        var elementsList = elements.ToList();
        if (elementsList.Count == 0)
            return null;
            
        // Calculate total movement delta from first element
        var firstElement = elementsList[0];
        // If the first element was not recorded at start, no command is created even when it
        // moved.
        if (_moveStartPositions.TryGetValue(firstElement, out var startPosition))
        {
            var currentBounds = firstElement.GetBounds();
            var moveDelta = new Vector(
                currentBounds.X - startPosition.X,
                currentBounds.Y - startPosition.Y
            );
            
            // Only create command if there was actual movement
            if (Math.Abs(moveDelta.X) < 1 && Math.Abs(moveDelta.Y) < 1)
                return null;
                
            // The delta comes from the first element alone and is applied to every element in the
            // list.
            return new Commands.CompletedMoveCommand(_canvas, elementsList, moveDelta);
        }
        
        return null;
    }
    
    private IUndoRedoCommand? CreateScaleCommand(IEnumerable<ISlideElement> elements)
    {
        var elementsList = elements.ToList();
        if (elementsList.Count == 0)
            return null;
            
        // Only create command if scale factor is not 1.0 (no change)
        if (Math.Abs(_accumulatedScaleFactor - 1.0) < 0.01)
            return null;
            
        return new Commands.CompletedScaleCommand(_canvas, elementsList, _scaleCenter, _accumulatedScaleFactor);
    }
    
    public void Dispose()
    {
        if (_disposed)
            return;
            
        // Unsubscribed before the timers are disposed so no new event can restart a disposed
        // timer.
        _canvas.ElementsChanged -= OnCanvasElementsChanged;
        _scaleTimer?.Dispose();
        _moveTimer?.Dispose();
        _disposed = true;
    }
}
