using System.Windows.Input;

namespace CallaVia.Studio.Commands;

/// <summary>
/// Реализация команды без параметров, которая реализует интерфейс ICommand.
/// </summary>
public class Command : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    /// <summary>
    /// Создает команду без параметров с заданной логикой выполнения.
    /// </summary>
    /// <param name="execute">Действие, которое будет выполняться при вызове команды.</param>
    /// <param name="canExecute">Предикат, определяющий, может ли команда быть выполнена.</param>
    public Command(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Создает команду без параметров с заданной логикой выполнения.
    /// </summary>
    /// <param name="execute">Действие, которое будет выполняться при вызове команды.</param>
    /// <param name="canExecute">Функция, определяющая, может ли команда быть выполнена.</param>
    public Command(Action execute, Func<bool>? canExecute = null)
    {
        if (execute == null)
        {
            throw new ArgumentNullException(nameof(execute));
        }

        // This overload ignores the command parameter. Both constructors store the same delegate
        // shape, so CanExecute and Execute do not need to know which overload was used.
        _execute = _ => execute();
        _canExecute = canExecute != null ? _ => canExecute() : null;
    }

    /// <summary>
    /// Определяет, может ли команда быть выполнена.
    /// </summary>
    /// <param name="parameter">Параметр команды (игнорируется).</param>
    /// <returns>true, если команда может быть выполнена; иначе false.</returns>
    public bool CanExecute(object? parameter)
    {
        // Without a predicate, the command is always executable.
        return _canExecute == null || _canExecute(parameter);
    }

    /// <summary>
    /// Событие, возникающее, когда изменяется возможность выполнения команды.
    /// </summary>
    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Выполняет команду.
    /// </summary>
    /// <param name="parameter">Параметр команды (игнорируется).</param>
    public void Execute(object? parameter)
    {
        _execute(parameter);
    }

    /// <summary>
    /// Вызывает событие CanExecuteChanged для обновления состояния команды.
    /// </summary>
    public void RaiseCanExecuteChanged()
    {
        // This does not run automatically. Callers must invoke it whenever the inputs to the
        // predicate change, so bound controls refresh their enabled state.
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
