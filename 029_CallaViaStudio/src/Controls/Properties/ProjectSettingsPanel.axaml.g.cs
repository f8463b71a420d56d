namespace CallaVia.Studio.Controls.Properties
{
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Data;

    public partial class ProjectSettingsPanel : UserControl
    {
        private Control CreateKioskScenarioSearchDirectoryRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 6,
                Margin = new Thickness(0, 2, 0, 2)
            };

            var directoryBox = new TextBox
            {
                IsReadOnly = true
            };
            Grid.SetColumn(directoryBox, 0);
            directoryBox.Bind(TextBox.TextProperty, new Binding());
            grid.Children.Add(directoryBox);

            var removeButton = new Button
            {
                MinWidth = 36,
                MinHeight = 36,
                Padding = new Thickness(8, 6, 8, 6),
                Content = "×"
            };
            Grid.SetColumn(removeButton, 1);
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            removeButton.Bind(AutomationProperties.NameProperty, removeButton.GetResourceObservable("KioskScenarioRemoveSearchDirectory"));
            removeButton.Bind(ToolTip.TipProperty, removeButton.GetResourceObservable("KioskScenarioRemoveSearchDirectory"));
            removeButton.Click += OnRemoveKioskScenarioSearchDirectoryClick;
            grid.Children.Add(removeButton);

            return grid;
        }
    }
}
