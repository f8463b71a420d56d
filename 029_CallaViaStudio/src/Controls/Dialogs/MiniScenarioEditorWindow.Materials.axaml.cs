/*
 * Lets the user add material files through one guarded async operation at a time and builds the
 * row control shown for each material. OnAddMaterialClick keeps the running AddFileAsync task in
 * _activeFileOperation so clicks made while it runs are ignored. A cancellation is passed to the
 * view model unless the window is closing, and other exceptions are reported through
 * CompleteFileFailure. MaterialTemplate builds each row in code, binding its name and size to the
 * item and its remove button to the window's view model command.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.IO;
using CallaVia.Studio.Services.Mini.Scenarios.Desktop;

namespace CallaVia.Studio.Controls.Dialogs;

public partial class MiniScenarioEditorWindow : Window
{
    private async void OnAddMaterialClick(object? sender, RoutedEventArgs e)
    {
        // A click made while an earlier file operation is still pending does nothing.
        if (_activeFileOperation != null)
            return;
        var operation = AddFileAsync();
        // The task is stored before it is awaited, so clicks that arrive during the await already
        // see it and return early.
        _activeFileOperation = operation;

        try
        {
            await operation;
        }
        catch (OperationCanceledException)
        {
            // While the window is closing, the cancelled result is not passed on to the view
            // model.
            if (!_isClosing)
                _viewModel?.CompleteFilePreparation(MiniScenarioFilePreparationResult.Cancelled());
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, and every other failure is reported as
            // ReadFailed.
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                "MiniScenarioEditor",
                $"File preparation failed with {ex.GetType().Name}.");
            CompleteFileFailure(MiniScenarioMaterialErrorCode.ReadFailed);
        }
        finally
        {
            // The field is cleared only if it still holds this operation, so a newer operation
            // stored in the meantime is kept.
            if (ReferenceEquals(_activeFileOperation, operation))
                _activeFileOperation = null;
        }
    }

    /// <summary>
    /// Each access returns a new template, and each row it builds gets its own set of controls.
    /// </summary>
    public IDataTemplate MaterialTemplate => new FuncDataTemplate<object>((_, _) => BuildMaterialItem());

    private Control BuildMaterialItem()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 6)
        };
        // The brush comes from a resource observable, so it follows later changes to that
        // resource.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderColor30"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10
        };
        border.Child = grid;

        var fileIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.Paperclip,
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        fileIcon.Bind(TemplatedControl.ForegroundProperty, fileIcon.GetResourceObservable("MutedColor"));
        grid.Children.Add(fileIcon);

        var details = new StackPanel { Spacing = 2 };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var nameText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
        details.Children.Add(nameText);

        var sizeText = new TextBlock { FontSize = 11 };
        sizeText.Bind(TextBlock.ForegroundProperty, sizeText.GetResourceObservable("MutedColor"));
        var sizeRun = new Run();
        // The size is shown as the raw byte count, then a space, then the localized suffix, so
        // 2048 bytes reads as "2048" plus the suffix.
        sizeRun.Bind(Run.TextProperty, new Binding("SizeBytes"));
        var suffixRun = new Run();
        suffixRun.Bind(Run.TextProperty, suffixRun.GetResourceObservable("MiniScenario_BytesSuffix"));
        var inlines = sizeText.Inlines ??= new InlineCollection();
        inlines.Add(sizeRun);
        inlines.Add(" ");
        inlines.Add(suffixRun);
        details.Children.Add(sizeText);

        // With ClickMode.Press the command fires when the pointer goes down rather than when it is
        // released.
        var removeButton = new Button { ClickMode = ClickMode.Press };
        Grid.SetColumn(removeButton, 2);
        removeButton.Classes.Add("icon");
        removeButton.Classes.Add("touch");
        removeButton.Classes.Add("muted");
        removeButton.Classes.Add("danger");
        // The item's DataContext is the material itself, so the command is looked up on this
        // window's DataContext.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveMaterialCommand") { Source = this });
        // An empty binding passes the row's own material as the command parameter, so the command
        // receives the item to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        // The same resource string supplies both the accessible name and the tooltip.
        removeButton.Bind(AutomationProperties.NameProperty, removeButton.GetResourceObservable("MiniScenario_RemoveMaterial"));
        removeButton.Bind(ToolTip.TipProperty, removeButton.GetResourceObservable("MiniScenario_RemoveMaterial"));
        removeButton.Content = new MaterialIcon
        {
            Kind = MaterialIconKind.DeleteOutline,
            Width = 18,
            Height = 18,
            IsHitTestVisible = false
        };
        grid.Children.Add(removeButton);

        return border;
    }
}
