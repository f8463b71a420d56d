namespace CallaVia.Studio.Commands;

/// <summary>
/// Команда для поддержки Undo/Redo операций.
/// </summary>
public interface IUndoRedoCommand : IDisposable
{
    /// <summary>
    /// Человекочитаемое описание команды (для UI-тултипов вроде "Отменить: Переместить элемент").
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Временная метка выполнения команды. Используется для слияния близких по времени операций.
    /// </summary>
    DateTime Timestamp { get; }

    /// <summary>
    /// Приблизительный объём памяти, удерживаемый командой (снимки сцен,
    /// серилизованные состояния). Нужен <see cref="UndoRedoManager"/> для
    /// вытеснения старых команд по лимиту памяти, чтобы длиннная сессия
    /// не разгонялась до сотен МБ только на истории.
    /// </summary>
    public long EstimatedRetainedBytes => 0L;

    /// <summary>
    /// Выполнить команду (для Redo операции).
    /// </summary>
    void Execute();

    /// <summary>
    /// Отменить команду (для Undo операции).
    /// </summary>
    void Undo();

    /// <summary>
    /// Можно ли слить данную команду с другой.
    /// </summary>
    bool CanMergeWith(IUndoRedoCommand other);

    /// <summary>
    /// Объединить текущую команду с другой.
    /// </summary>
    IUndoRedoCommand MergeWith(IUndoRedoCommand other);
}
