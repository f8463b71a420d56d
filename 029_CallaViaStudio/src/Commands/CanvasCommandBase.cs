using CallaVia.Studio.Controls;
namespace CallaVia.Studio.Commands;
/// <summary>
/// Базовый класс для команд, работающих с InkCanvas
/// </summary>
public abstract class CanvasCommandBase : IUndoRedoCommand
{
    /// <summary>
    /// Холст, с которым работает команда
    /// </summary>
    protected readonly InkCanvas Canvas;
    /// <summary>
    /// Описание команды
    /// </summary>
    public string Description { get; protected set; }

    /// <summary>
    /// Время создания команды
    /// </summary>
    public DateTime Timestamp { get; }


    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="canvas">Холст</param>
    /// <param name="description">Описание команды</param>
    /// <exception cref="ArgumentNullException">Если canvas равен null</exception>
    protected CanvasCommandBase(InkCanvas canvas, string description)
    {
        // A null canvas is rejected here, so derived commands can use Canvas without checking it.
        Canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
        Description = description;
        // Stored in UTC, so timestamps compare consistently regardless of the machine's time zone.
        Timestamp = DateTime.UtcNow;
    }
    public abstract void Execute();
    public abstract void Undo();
    /// <summary>
    /// Проверяет, можно ли объединить текущую команду с указанной
    /// </summary>
    /// <param name="other">Другая команда</param>
    /// <returns>По умолчанию объединение не поддерживается</returns>
    public virtual bool CanMergeWith(IUndoRedoCommand other)
    {
        // Commands never merge unless a derived class overrides both this and MergeWith.
        return false;
    }
    /// <summary>
    /// Объединяет текущую команду с указанной
    /// </summary>
    /// <param name="other">Другая команда</param>
    /// <returns>Объединенная команда</returns>
    /// <exception cref="NotSupportedException">Если объединение не поддерживается</exception>
    public virtual IUndoRedoCommand MergeWith(IUndoRedoCommand other)
    {
        // Callers must check CanMergeWith first; the base class has nothing to merge.
        throw new NotSupportedException();
    }

    public virtual void Dispose()
    {
    }
}
