/*
 * Camera settings panel that edits the chroma-key and background colors on its view model. Preset
 * buttons write fixed colors directly. The two picker buttons call PickColor, which puts a
 * ColorPickerOverlay over the window's "RecordingArea" grid, awaits a color, removes the overlay
 * and hands the color to a callback that sets the matching property. If the window, the area or a
 * Grid parent is missing, no overlay appears and nothing changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.ViewModels;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace CallaVia.Studio.Controls
{
    public partial class CameraSettingsView : UserControl
    {
        /// <summary>
        /// The handlers read the model back from DataContext instead of keeping this argument, so a
        /// later DataContext change redirects their writes.
        /// </summary>
        public CameraSettingsView(CameraSettingsViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }

        private async void OnChromaKeyPickerClick(object sender, RoutedEventArgs e)
        {
            await PickColor(color => 
            {
                // The check runs after the await, so the color goes to whatever model is current
                // when the pick finishes, and is dropped if DataContext is not a
                // CameraSettingsViewModel.
                if (DataContext is CameraSettingsViewModel viewModel)
                {
                    viewModel.ChromakeyColor = color;
                }
            });
        }

        private async void OnBackgroundPickerClick(object sender, RoutedEventArgs e)
        {
            await PickColor(color => 
            {
                if (DataContext is CameraSettingsViewModel viewModel)
                {
                    viewModel.BackgroundColor = color;
                }
            });
        }

        private void OnGreenScreenClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is CameraSettingsViewModel viewModel)
            {
                viewModel.ChromakeyColor = Color.FromRgb(0, 255, 0); // Bright Green
            }
        }

        private void OnBlueScreenClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is CameraSettingsViewModel viewModel)
            {
                viewModel.ChromakeyColor = Color.FromRgb(0, 0, 255); // Bright Blue
            }
        }

        private void OnMagentaScreenClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is CameraSettingsViewModel viewModel)
            {
                viewModel.ChromakeyColor = Color.FromRgb(255, 0, 255); // Magenta
            }
        }

        private async System.Threading.Tasks.Task PickColor(Action<Color> onColorPicked)
        {
            // Any exception in the lookup, the overlay or the callback is caught and ignored, so
            // it never reaches the async void click handlers.
            try
            {
                var window = this.FindAncestorOfType<Window>();
                if (window == null) return;

                // Find the RecordingArea Grid
                var recordingArea = window.FindControl<Grid>("RecordingArea");
                if (recordingArea == null) return;

                // Create the overlay
                var overlay = new ColorPickerOverlay();
                
                // Position it over the RecordingArea - using same grid cell and span
                Grid.SetRowSpan(overlay, Grid.GetRowSpan(recordingArea));
                // Copying row, column and both spans makes the overlay cover exactly the area's
                // cells; an area at row 1 spanning 2 rows gets an overlay at row 1 spanning 2.
                Grid.SetColumnSpan(overlay, Grid.GetColumnSpan(recordingArea));
                Grid.SetRow(overlay, Grid.GetRow(recordingArea));
                Grid.SetColumn(overlay, Grid.GetColumn(recordingArea));

                // Add overlay to the parent grid
                var parent = recordingArea.Parent;
                // Grid attached properties only place the overlay inside a Grid, so any other
                // parent ends the pick silently.
                if (parent is Grid parentGrid)
                {
                    parentGrid.Children.Add(overlay);

                    // Wait for color pick
                    var pickedColor = await overlay.PickColorAsync();

                    // Remove overlay
                    parentGrid.Children.Remove(overlay);

                    // A null result leaves the setting unchanged.
                    if (pickedColor.HasValue)
                    {
                        onColorPicked(pickedColor.Value);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
