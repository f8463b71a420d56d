using Avalonia.Controls;
using Avalonia.Data;

namespace CallaVia.Studio.Controls.Layout;

/// <summary>
/// The File menu (new, open, save, import, export, close) bound to the main view model's
/// commands. The title-bar copy is used where the window draws its own title bar; the copy with
/// <see cref="NativeFallback"/> set sits in the toolbar on macOS, whose native title bar has no
/// room for it, and wherever the window does not extend into its decorations (the main window shows it).
/// </summary>
public class TitleBarFileMenu : UserControl
{
    private bool _nativeFallback;

    public TitleBarFileMenu()
    {
        var file = new MenuItem();
        file.Bind(MenuItem.HeaderProperty, file.GetResourceObservable("FileMenu"));
        file.Items.Add(Item("FileMenu_New", "NewPresentationCommand"));
        file.Items.Add(Item("AiGen_Title", "Project.GenerateWithAiCommand"));
        file.Items.Add(Item("FileMenu_Open", "OpenProjectCommand"));
        file.Items.Add(Item("FileMenu_Save", "SaveProjectCommand"));
        file.Items.Add(Item("FileMenu_SaveAs", "SaveProjectAsCommand"));
        file.Items.Add(new Separator());
        file.Items.Add(Item("FileMenu_Import", "ImportDocumentCommand"));
        file.Items.Add(Item("FileMenu_Export", "ExportPresentationCommand"));
        file.Items.Add(Item("FileMenu_RecordingsFolder", "OpenRecordingsFolderCommand"));
        file.Items.Add(new Separator());
        file.Items.Add(Item("FileMenu_Close", "ClosePresentationCommand"));
        var menu = new Menu();
        menu.Items.Add(file);
        Content = menu;
        UpdateVisibility();
    }

    public bool NativeFallback
    {
        get => _nativeFallback;
        set
        {
            _nativeFallback = value;
            UpdateVisibility();
        }
    }

    private void UpdateVisibility() => IsVisible = _nativeFallback == OperatingSystem.IsMacOS();

    private static MenuItem Item(string resourceKey, string commandPath)
    {
        var item = new MenuItem();
        item.Bind(MenuItem.HeaderProperty, item.GetResourceObservable(resourceKey));
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        return item;
    }
}
