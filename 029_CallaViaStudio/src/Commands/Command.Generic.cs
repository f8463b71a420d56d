using System.Windows.Input;

namespace CallaVia.Studio.Commands;

/// <summary>
/// Реализация команды с типизированным параметром, которая реализует интерфейс ICommand.
/// </summary>
/// <typeparam name="T">Тип параметра команды.</typeparam>
public class Command<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Predicate<T?>? _canExecute;

    /// <summary>
    /// Создает команду с заданной логикой выполнения.
    /// </summary>
    /// <param name="execute">Действие, которое будет выполняться при вызове команды.</param>
    /// <param name="canExecute">Предикат, определяющий, может ли команда быть выполнена.</param>
    public Command(Action<T?> execute, Predicate<T?>? canExecute = null)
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

        _execute = _ => execute();
        _canExecute = canExecute != null ? _ => canExecute() : null;
    }

    /// <summary>
    /// Определяет, может ли команда быть выполнена.
    /// </summary>
    /// <param name="parameter">Параметр команды, преобразуемый в тип T.</param>
    /// <returns>true, если команда может быть выполнена; иначе false.</returns>
    public bool CanExecute(object? parameter)
    {
        if (_canExecute == null)
        {
            return true;
        }

        if (parameter == null)
        {
            // A null parameter becomes default(T) for value types, so for int the predicate
            // receives 0 instead of the cast throwing on null.
            return typeof(T).IsValueType ? _canExecute(default) : _canExecute((T?)parameter);
        }

        // A parameter of an incompatible type throws InvalidCastException instead of returning
        // false.
        return _canExecute((T?)parameter);
    }

    /// <summary>
    /// Событие, возникающее, когда изменяется возможность выполнения команды.
    /// </summary>
    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Выполняет команду с параметром типа T.
    /// </summary>
    /// <param name="parameter">Параметр команды, преобразуемый в тип T.</param>
    public void Execute(object? parameter)
    {
        if (parameter == null)
        {
            // A null parameter becomes default(T) for value types too, matching CanExecute.
            _execute(default(T));
            return;
        }

        // The cast throws InvalidCastException if the bound parameter is not a T.
        _execute((T?)parameter);
    }

    /// <summary>
    /// Вызывает событие CanExecuteChanged для обновления состояния команды.
    /// </summary>
    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
