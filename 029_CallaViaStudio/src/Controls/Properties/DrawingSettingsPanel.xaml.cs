/*
 * Sets up a drawing-style panel that fills a font picker with the installed system font names and
 * passes each button click to the drawing settings of the MainViewModel set as its DataContext.
 * Clicks do nothing when the DataContext is missing or of another type.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties
{
    public partial class DrawingSettingsPanel : UserControl
    {
        public DrawingSettingsPanel()
        {
            InitializeComponent();
            // The names are sorted and copied into a list once, at construction, so fonts
            // installed later do not appear until the panel is rebuilt.
            DrawingCalloutFontFamilyPicker.ItemsSource = Avalonia.Media.FontManager.Current.SystemFonts
                .Select(font => font.Name)
                .OrderBy(name => name)
                .ToList();
        }

        /// <summary>
        /// Looked up again on every click, so it follows DataContext changes and is null until a
        /// MainViewModel is bound.
        /// </summary>
        private Domain.Draw.DrawingSettings? Settings => (DataContext as MainViewModel)?.DrawingSettings;

        private void OnSaveDrawingStyle(object? sender, RoutedEventArgs e)
        {
            Settings?.SaveSelectedPreset();
        }

        private void OnResetDrawingStyle(object? sender, RoutedEventArgs e)
        {
            Settings?.ResetSelectedPreset();
        }

        private void OnPresetPencilClick(object? sender, RoutedEventArgs e)
        {
            Settings?.ApplyPencilPreset();
        }

        private void OnPresetPenClick(object? sender, RoutedEventArgs e)
        {
            Settings?.ApplyPenPreset();
        }

        private void OnPresetMarkerClick(object? sender, RoutedEventArgs e)
        {
            Settings?.ApplyMarkerPreset();
        }
    }
}
