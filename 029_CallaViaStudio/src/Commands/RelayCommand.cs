namespace CallaVia.Studio.Commands;

/// <summary>
/// The settings view models' name for <see cref="Command{T}"/>: a typed-parameter command whose
/// availability is re-queried through RaiseCanExecuteChanged.
/// </summary>
public sealed class RelayCommand<T>(Action<T?> execute, Predicate<T?>? canExecute = null)
    : Command<T>(execute, canExecute);
