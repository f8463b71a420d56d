/*
 * Loads the filter editor's layout and, when given a view model, sets it as the window's data
 * context after the layout is built. Picking an entry in the add list runs the add command with
 * that entry's Id if the command allows it, then clears the pick and hides the flyout.
 */
using Avalonia.Controls;
using CallaVia.Studio.ViewModels.Filters;

namespace CallaVia.Studio.Controls.Filters;

/// <summary>
/// 滤镜管理窗口：左侧带启用开关的应用顺序列表（上移/下移/移除按钮），
/// 右侧选中滤镜的参数 UI；「添加」弹 Flyout 列出全部可用滤镜。
/// </summary>
public partial class FilterEditorWindow : Window
{
    public FilterEditorWindow()
    {
        InitializeComponent();
    }

    public FilterEditorWindow(FilterEditorViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    /// <summary>外壳列表选中一项 = 立即加入（加入后清掉选中，避免显示一个并未加入的「选中」态）。</summary>
    private void OnAddListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListBox list || list.SelectedItem is not FilterChoice choice) return;
        if (DataContext is FilterEditorViewModel viewModel && viewModel.AddFilterCommand.CanExecute(choice.Id))
        {
            viewModel.AddFilterCommand.Execute(choice.Id);
        }

        // Clearing the selection raises SelectionChanged again, but the guard above returns on the
        // null item. It also lets the same filter be picked again later.
        list.SelectedItem = null;
        AddButton.Flyout?.Hide();
    }
}
