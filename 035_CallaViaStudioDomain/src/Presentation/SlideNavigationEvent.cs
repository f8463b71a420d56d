/*
 * Defines a parameterless ICommand wrapper and the event payload Presentation raises through
 * SlideNavigated, which carries the old index, the new index and the direction.
 */
using System.Windows.Input;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Domain.Presentation;

/// <summary>
/// Простая реализация ICommand без параметров
/// </summary>
public class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    #region Fields

    private readonly Action _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    private readonly Func<bool>? _canExecute = canExecute;

    #endregion

    #region ICommand Members

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Without a predicate the command is always executable; the parameter is ignored here and in
    /// Execute.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    /// <summary>
    /// Callers raise this after state changes so that bound controls query CanExecute again.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    #endregion
}

/// <summary>
/// Событие навигации по слайдам для публикации через EventAggregator
/// </summary>
public class SlideNavigationEvent : EventArgs
{
    public int PreviousIndex { get; init; }
    public int CurrentIndex { get; init; }
    public NavigationDirection Direction { get; init; }
}
