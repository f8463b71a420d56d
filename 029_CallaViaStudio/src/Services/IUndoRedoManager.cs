using CallaVia.Studio.Commands;

namespace CallaVia.Studio.Services;

/// <summary>
/// 撤销/重做管理器接口
/// </summary>
public interface IUndoRedoManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 是否可以撤销
    /// </summary>
    bool CanUndo { get; }

    /// <summary>
    /// 是否可以重做
    /// </summary>
    bool CanRedo { get; }

    /// <summary>
    /// 撤销操作的描述
    /// </summary>
    string? UndoDescription { get; }

    /// <summary>
    /// 重做操作的描述
    /// </summary>
    string? RedoDescription { get; }

    /// <summary>
    /// 撤销栈的大小
    /// </summary>
    int UndoCount { get; }

    /// <summary>
    /// 重做栈的大小
    /// </summary>
    int RedoCount { get; }

    /// <summary>
    /// 是否正在执行撤销/重做操作
    /// </summary>
    bool IsExecuting { get; }

    /// <summary>
    /// 命令成功完成（撤销/重做）后的事件
    /// </summary>
    event EventHandler<CommandExecutedEventArgs>? CommandExecuted;

    /// <summary>
    /// 命令开始执行的事件
    /// </summary>
    event EventHandler<CommandExecutedEventArgs>? CommandStarting;

    /// <summary>
    /// 命令执行失败的事件
    /// </summary>
    event EventHandler<CommandExecutedEventArgs>? CommandFailed;

    /// <summary>
    /// 执行命令
    /// </summary>
    void ExecuteCommand(IUndoRedoCommand command);

    /// <summary>
    /// 撤销上一个命令
    /// </summary>
    void Undo();

    /// <summary>
    /// 重做已撤销的命令
    /// </summary>
    void Redo();

    /// <summary>
    /// 清空撤销/重做栈
    /// </summary>
    void Clear();

    /// <summary>
    /// 获取撤销操作的描述列表
    /// </summary>
    IEnumerable<string> GetUndoHistory();

    /// <summary>
    /// 获取重做操作的描述列表
    /// </summary>
    IEnumerable<string> GetRedoHistory();

    /// <summary>
    /// 将已经在外部落地的命令登记进撤销栈（不再 Execute，因此不会把场景改动两次）。
    /// 滑块拖拽这类连续输入从第二次起只改值、不新建元素；上一帧没有命令可合并
    /// （例如改动自动关键帧的场景），需要把这次会话的首条命令单独登记。
    /// 仍会内部触发 HasUnsavedChanges（脏标记在调用之外管理）。
    /// </summary>
    bool AddExecutedCommand(IUndoRedoCommand command);
}
