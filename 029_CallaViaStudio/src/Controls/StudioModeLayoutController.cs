/*
 * Switches a window into a full-screen presentation layout and later puts back exactly what it
 * changed. Enter captures a LayoutSnapshot of the window, both grids' rows, the canvas host's
 * placement and the viewbox. It then hides the owned windows that are visible, collapses every row
 * except the content and canvas rows, and moves the window full screen to the given position. Exit
 * writes the snapshot back and shows those windows again. The _snapshot field is the only mode
 * flag, so Enter and Exit must alternate; out-of-turn calls return false.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Temporary, snapshot-based layout controller for entering and leaving Studio Mode.
/// It mutates the live layout only when explicitly applied and restores the captured
/// layout values when explicitly exited.
/// </summary>
internal sealed class StudioModeLayoutController
{
    private readonly Window _window;
    private readonly Grid _rootGrid;
    private readonly Grid _bodyGrid;
    private readonly Control _canvasHost;
    private readonly Viewbox _recordingViewbox;
    private readonly int _contentRowIndex;
    /// <summary>
    /// Null while the normal layout is live; non-null from the start of Enter until a restore fully
    /// succeeds.
    /// </summary>
    private LayoutSnapshot? _snapshot;

    public StudioModeLayoutController(
        Window window,
        Grid rootGrid,
        Grid bodyGrid,
        Control canvasHost,
        Viewbox recordingViewbox)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _rootGrid = rootGrid ?? throw new ArgumentNullException(nameof(rootGrid));
        _bodyGrid = bodyGrid ?? throw new ArgumentNullException(nameof(bodyGrid));
        _canvasHost = canvasHost ?? throw new ArgumentNullException(nameof(canvasHost));
        _recordingViewbox = recordingViewbox ?? throw new ArgumentNullException(nameof(recordingViewbox));

        // Read once here, so the row the body grid sits in at construction is the row Enter keeps
        // open.
        _contentRowIndex = Grid.GetRow(_bodyGrid);
        // The unsigned cast rejects negative and too-large indexes in one comparison; for example,
        // -1 becomes 4294967295, which is never below the row count.
        if ((uint)_contentRowIndex >= (uint)_rootGrid.RowDefinitions.Count)
        {
            throw new ArgumentOutOfRangeException(
                nameof(bodyGrid),
                _contentRowIndex,
                "Studio Mode content row must exist in the root grid.");
        }

        // Guarantees that the span Enter gives the canvas host, equal to the column count, is at
        // least one.
        if (_bodyGrid.ColumnDefinitions.Count == 0)
        {
            throw new ArgumentException("Studio Mode body grid must define at least one column.", nameof(bodyGrid));
        }
    }

    /// <summary>
    /// Hides transient context windows, moves the presenter window to the selected
    /// monitor, and expands the dynamic canvas and recording viewbox for Studio Mode.
    /// </summary>
    public bool Enter(PixelPoint targetDisplayPosition)
    {
        // A repeated Enter does not recapture, so the layout captured by the first Enter is still
        // the one Exit restores.
        if (_snapshot is not null)
        {
            return false;
        }

        var snapshot = CaptureSnapshot();
        // The field is set before anything changes, so if the rollback below also fails, the
        // snapshot stays stored and Exit can try the restore again.
        _snapshot = snapshot;
        try
        {
            HideContextWindows(snapshot);
            ApplyStudioLayout(targetDisplayPosition);
            return true;
        }
        catch
        {
            try
            {
                RestoreSnapshot(snapshot);
                _snapshot = null;
            }
            catch (Exception)
            {
            }

            // The original failure is rethrown, and any exception from the rollback is discarded.
            throw;
        }
    }

    /// <summary>
    /// Restores every grid height, canvas assignment, viewbox property, and window
    /// setting captured during <see cref="Enter"/>.
    /// </summary>
    public bool Exit()
    {
        var snapshot = _snapshot;
        if (snapshot is null)
        {
            return false;
        }

        // If RestoreSnapshot throws, _snapshot stays set, so Studio Mode still counts as active
        // and a later Exit retries.
        RestoreSnapshot(snapshot);
        _snapshot = null;
        return true;
    }

    private LayoutSnapshot CaptureSnapshot()
    {
        // Row values are copied into structs because Enter later overwrites the same RowDefinition
        // objects in place.
        var rows = new RowDefinitionSnapshot[_rootGrid.RowDefinitions.Count];
        for (var index = 0; index < rows.Length; index++)
        {
            var row = _rootGrid.RowDefinitions[index];
            rows[index] = new RowDefinitionSnapshot(row.Height, row.MinHeight, row.MaxHeight);
        }

        var bodyRows = new RowDefinitionSnapshot[_bodyGrid.RowDefinitions.Count];
        for (var index = 0; index < bodyRows.Length; index++)
        {
            var row = _bodyGrid.RowDefinitions[index];
            bodyRows[index] = new RowDefinitionSnapshot(row.Height, row.MinHeight, row.MaxHeight);
        }

        return new LayoutSnapshot(
            _window.WindowState,
            _window.Position,
            _window.Width,
            _window.Height,
            rows,
            bodyRows,
            Grid.GetColumn(_canvasHost),
            Grid.GetColumnSpan(_canvasHost),
            _canvasHost.ZIndex,
            _recordingViewbox.Stretch,
            _recordingViewbox.Margin,
            _recordingViewbox.HorizontalAlignment,
            _recordingViewbox.VerticalAlignment,
            _window.OwnedWindows.Where(static ownedWindow => ownedWindow.IsVisible).ToArray());
    }

    private static void HideContextWindows(LayoutSnapshot snapshot)
    {
        foreach (var visibleWindow in snapshot.VisibleContextWindows)
        {
            visibleWindow.Hide();
        }
    }

    private void ApplyStudioLayout(PixelPoint targetDisplayPosition)
    {
        // Remove top navigation/launcher from measurement and expose only the studio work area.
        for (var index = 0; index < _rootGrid.RowDefinitions.Count; index++)
        {
            var row = _rootGrid.RowDefinitions[index];
            // With three rows and content row 1, the heights become 0, *, 0.
            row.Height = index == _contentRowIndex
                ? GridLength.Star
                : new GridLength(0);
            // Clearing MinHeight lets the zero height take effect. MaxHeight is left as it is, and
            // the open row keeps its own minimum.
            if (index != _contentRowIndex)
            {
                row.MinHeight = 0;
            }
        }

        // Collapse every body row except the canvas row and span the canvas across all columns.
        var canvasRow = Grid.GetRow(_canvasHost);
        // If the canvas row index is outside the body rows, every body row collapses to zero.
        for (var index = 0; index < _bodyGrid.RowDefinitions.Count; index++)
        {
            var row = _bodyGrid.RowDefinitions[index];
            row.Height = index == canvasRow ? GridLength.Star : new GridLength(0);
            if (index != canvasRow)
            {
                row.MinHeight = 0;
            }
        }
        Grid.SetColumn(_canvasHost, 0);
        Grid.SetColumnSpan(_canvasHost, _bodyGrid.ColumnDefinitions.Count);
        // Raises the canvas above sibling controls in the columns it now overlaps.
        _canvasHost.ZIndex = 1;

        _recordingViewbox.Stretch = Stretch.Uniform;
        _recordingViewbox.Margin = new Thickness(0);
        _recordingViewbox.HorizontalAlignment = HorizontalAlignment.Stretch;
        _recordingViewbox.VerticalAlignment = VerticalAlignment.Stretch;

        // The window is set to Normal before Position is assigned, so the move is applied to a
        // windowed window, and FullScreen is set only afterwards, at the target position.
        _window.WindowState = WindowState.Normal;
        _window.Position = targetDisplayPosition;
        _window.WindowState = WindowState.FullScreen;
    }

    private void RestoreSnapshot(LayoutSnapshot snapshot)
    {
        // Root rows are fully restored before the body grid count is checked. A mismatch in the
        // body grid therefore leaves the root rows already restored but the rest still in the
        // studio layout.
        if (_rootGrid.RowDefinitions.Count != snapshot.Rows.Length)
        {
            throw new InvalidOperationException("The root grid row definitions changed while Studio Mode was active.");
        }

        for (var index = 0; index < snapshot.Rows.Length; index++)
        {
            var row = _rootGrid.RowDefinitions[index];
            var saved = snapshot.Rows[index];
            row.Height = saved.Height;
            row.MinHeight = saved.MinHeight;
            row.MaxHeight = saved.MaxHeight;
        }

        if (_bodyGrid.RowDefinitions.Count != snapshot.BodyRows.Length)
        {
            throw new InvalidOperationException("The body grid row definitions changed while Studio Mode was active.");
        }
        for (var index = 0; index < snapshot.BodyRows.Length; index++)
        {
            var row = _bodyGrid.RowDefinitions[index];
            var saved = snapshot.BodyRows[index];
            row.Height = saved.Height;
            row.MinHeight = saved.MinHeight;
            row.MaxHeight = saved.MaxHeight;
        }

        Grid.SetColumn(_canvasHost, snapshot.CanvasColumn);
        Grid.SetColumnSpan(_canvasHost, snapshot.CanvasColumnSpan);
        _canvasHost.ZIndex = snapshot.CanvasZIndex;

        _recordingViewbox.Stretch = snapshot.ViewboxStretch;
        _recordingViewbox.Margin = snapshot.ViewboxMargin;
        _recordingViewbox.HorizontalAlignment = snapshot.ViewboxHorizontalAlignment;
        _recordingViewbox.VerticalAlignment = snapshot.ViewboxVerticalAlignment;

        // Position and size are written while the window is Normal, then the captured state, such
        // as Maximized, is reapplied last.
        _window.WindowState = WindowState.Normal;
        _window.Position = snapshot.WindowPosition;
        _window.Width = snapshot.WindowWidth;
        _window.Height = snapshot.WindowHeight;
        _window.WindowState = snapshot.WindowState;

        // Context windows come back only after the main window has its former placement.
        RestoreContextWindows(snapshot);
    }

    private static void RestoreContextWindows(LayoutSnapshot snapshot)
    {
        foreach (var visibleWindow in snapshot.VisibleContextWindows)
        {
            try
            {
                // A failed Show skips only that window, and the remaining windows are still shown.
                visibleWindow.Show();
            }
            catch (InvalidOperationException)
            {
                // The owner closed while Studio Mode was active; there is nothing safe to restore.
            }
        }
    }

    /// <summary>
    /// Holds one row's values by value, so later edits to the live RowDefinition do not alter the
    /// saved copy.
    /// </summary>
    private readonly record struct RowDefinitionSnapshot(
        GridLength Height,
        double MinHeight,
        double MaxHeight);

    /// <summary>
    /// Holds every value that Enter changes, together with the list of context windows to show
    /// again on restore.
    /// </summary>
    private sealed record LayoutSnapshot(
        WindowState WindowState,
        PixelPoint WindowPosition,
        double WindowWidth,
        double WindowHeight,
        RowDefinitionSnapshot[] Rows,
        RowDefinitionSnapshot[] BodyRows,
        int CanvasColumn,
        int CanvasColumnSpan,
        int CanvasZIndex,
        Stretch ViewboxStretch,
        Thickness ViewboxMargin,
        HorizontalAlignment ViewboxHorizontalAlignment,
        VerticalAlignment ViewboxVerticalAlignment,
        Window[] VisibleContextWindows);
}
