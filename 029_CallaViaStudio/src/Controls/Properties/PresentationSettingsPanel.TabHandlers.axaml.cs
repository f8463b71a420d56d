using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using CallaVia.Storage.Client;
using CallaVia.Studio.Domain.Presentation;

namespace CallaVia.Studio.Controls.Properties
{
    /// <summary>
    /// Панель свойств для настроек презентации
    /// </summary>
    public partial class PresentationSettingsPanel : UserControl
    {
        /// <summary>
        /// Tab is chosen by the Name of the RadioButton's parent Border; any border not named
        /// "AnimateTabButton" selects the design tab.
        /// </summary>
        private void TabRadioButton_Click(object? sender, RoutedEventArgs e)
        {
            // Найдем родительский Border (наш tabButton)
            var border = (sender as RadioButton)?.Parent as Border;
            
            // Найдем наш PresentationSettingsPanelViewModel
            var vm = (DataContext as PresentationSettingsPanelViewModel);
            
            // Without a Border parent or the expected view model the click changes nothing,
            // neither the flag nor the classes.
            if (border != null && vm != null)
            {
                // Обновим состояние через ViewModel вместо прямого доступа к элементам
                vm.IsAnimateTabSelected = border.Name == "AnimateTabButton";
                
                // Обновим классы для правильного отображения
                UpdateTabSelection();
            }
        }
        
        // Обновляет классы selected для кнопок табов на основе IsAnimateTabSelected
        private void UpdateTabSelection()
        {
            // The "selected" classes always mirror IsAnimateTabSelected, so this can also be
            // called on its own to resync after the flag changes elsewhere.
            var vm = (DataContext as PresentationSettingsPanelViewModel);
            if (vm != null)
            {
                // Для кнопки Design
                var designBorder = FindControl<Border>(this, "DesignTabButton");
                if (designBorder != null)
                {
                    designBorder.Classes.Set("selected", !vm.IsAnimateTabSelected);
                }
                
                // Для кнопки Animate
                var animateBorder = FindControl<Border>(this, "AnimateTabButton");
                if (animateBorder != null)
                {
                    animateBorder.Classes.Set("selected", vm.IsAnimateTabSelected);
                }
            }
        }
        
        // Вспомогательный метод для поиска элементов по имени
        private T? FindControl<T>(UserControl parent, string name) where T : Control
        {
            // Searches the visual tree, so it finds nothing until the template is attached; a
            // missing border is skipped, not an error.
            return parent.GetVisualDescendants()
                .OfType<T>()
                .FirstOrDefault(c => c.Name == name);
        }
    }
} 
