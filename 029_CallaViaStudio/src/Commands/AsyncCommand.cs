/*
 * Wraps asynchronous delegates as ICommand objects that stay disabled while a run is in flight.
 * Execute checks CanExecute, sets a busy flag, raises CanExecuteChanged so bound controls query
 * again, awaits the delegate, then clears the flag and raises the event once more in finally.
 * Failures are logged rather than rethrown, since Execute is async void and has no awaiting
 * caller. The parameterless form also offers ExecuteAsync, which can pass failures on to a caller
 * that awaits it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Commands
{
    /// <summary>
    /// Команда с поддержкой асинхронного выполнения и параметра (удобна для MVVM).
    /// Предотвращает повторное запуск во время выполнения.
    /// </summary>
    public class AsyncCommand<T> : ICommand
    {
        private readonly Func<T, Task> _execute;
        private readonly Func<T, bool>? _canExecute;
        /// <summary>
        /// Busy flag read by CanExecute; volatile so a write made on one thread is seen by reads on
        /// others.
        /// </summary>
        private volatile bool _isExecuting;

        public AsyncCommand(Func<T, Task> execute, Func<T, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter)
        {
            if (_isExecuting) return false;
            // A parameter of type T goes to the predicate; with no predicate the command counts as
            // enabled.
            if (parameter is T t) return _canExecute?.Invoke(t) ?? true;
            // Null is accepted only when T can hold null: AsyncCommand<string> asks the predicate
            // with null, while AsyncCommand<int> with null returns false.
            if (parameter is null && default(T) is null)
                return _canExecute?.Invoke(default!) ?? true;
            return false;
        }

        /// <summary>
        /// The outer try catches failures from the predicate inside CanExecute and from
        /// CanExecuteChanged handlers raised in finally.
        /// </summary>
        public async void Execute(object? parameter)
        {
            try
            {
                if (!CanExecute(parameter)) return;
                try
                {
                    _isExecuting = true;
                    RaiseCanExecuteChanged();
                    // CanExecute has already rejected parameters of the wrong type, so the default
                    // branch is reached only for null.
                    var typed = parameter is T value ? value : default!;
                    await _execute(typed);
                }
                catch (Exception exception)
                {
                    DiagnosticsLogger.Error("AsyncCommand", exception);
                }
                finally
                {
                    // The flag is cleared before the event is raised, so handlers that query
                    // CanExecute see the command as enabled again.
                    _isExecuting = false;
                    RaiseCanExecuteChanged();
                }
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error("AsyncCommand", exception);
            }
        }

        public void RaiseCanExecuteChanged()
            => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Команда без параметра с поддержкой асинхронного выполнения.
    /// Предотвращает повторное запуск во время выполнения.
    /// </summary>
    public class AsyncCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool>? _canExecute;
        private volatile bool _isExecuting;

        public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        /// <summary>
        /// The parameter is ignored; only the busy flag and the optional predicate decide.
        /// </summary>
        public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke() ?? true);

        public async void Execute(object? parameter) => await ExecuteAsync();

        /// <summary>
        /// With propagateExceptions false, every failure is logged. With true, a delegate failure
        /// is rethrown to the awaiting caller, and if the completion notification also throws, both
        /// are wrapped in one AggregateException.
        /// </summary>
        internal async Task ExecuteAsync(bool propagateExceptions = false)
        {
            try
            {
                if (!CanExecute(null)) return;
                Exception? executionFailure = null;
                try
                {
                    _isExecuting = true;
                    RaiseCanExecuteChanged();
                    await _execute();
                }
                catch (Exception exception)
                {
                    if (propagateExceptions)
                    {
                        // Kept so the finally block can pair it with a failure from the completion
                        // notification.
                        executionFailure = exception;
                        throw;
                    }
                    DiagnosticsLogger.Error("AsyncCommand", exception);
                }
                finally
                {
                    _isExecuting = false;
                    // The filter catches only when the delegate already failed; after a successful
                    // run, a handler exception reaches the outer catch, which logs it unless
                    // propagation was requested.
                    try { RaiseCanExecuteChanged(); }
                    catch (Exception completionFailure) when (executionFailure is not null)
                    { throw new AggregateException("Command execution and completion notification failed.", executionFailure, completionFailure); }
                }
            }
            catch (Exception exception) when (!propagateExceptions)
            {
                DiagnosticsLogger.Error("AsyncCommand", exception);
            }
        }

        public void RaiseCanExecuteChanged()
            => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
