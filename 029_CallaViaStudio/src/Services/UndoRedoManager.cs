/*
 * Keeps editor history as two stacks of commands, runs new commands, undo and redo under preparing
 * and executing flags, and announces each step through CommandStarting before the work and
 * CommandExecuted or CommandFailed after it. A new edit is pushed or merged onto the undo stack,
 * and then the redo stack is cleared and disposed and undo is trimmed by entry count and by
 * estimated bytes. CommandHistoryPublication publishes commands to several managers as one step.
 * Prepare reserves every manager, begins every reservation and then activates them; Commit adopts
 * each command onto its undo stack; Dispose completes, disposes unadopted commands, resets flags,
 * notifies and releases. A clear counter lets each reservation detect a Clear made after it began.
 */
using System.ComponentModel;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services;

/// <summary>
/// Manages undo/redo history for the editor according to the product history policy.
/// </summary>
/// <remarks>
/// <c>MaxHistorySize</c> and <c>MaxHistoryBytes</c> are independent caps; whichever is reached
/// first trims the oldest undo entries, and the newest entry is always kept.
/// Redo depends on undo history: <c>Undo()</c> moves a command from undo to redo, and
/// <c>Redo()</c> restores it. Every successfully admitted and committed <c>ExecuteCommand</c>
/// pushes to undo and always clears and disposes redo. Native publication reserves undo
/// admission and revalidates its reservation before commit, so a failed admission cannot
/// invalidate redo or leave dead history. This keeps history memory bounded and avoids
/// non-linear, hard-to-invert branching edits.
/// A published command is not adopted once the history has been cleared after its
/// reservation began.
/// </remarks>
public class UndoRedoManager : IUndoRedoManager, INotifyPropertyChanged, ICommandBoundaryHistorySink, ICommandPublicationHistory
{
    /// <summary>
    /// The top of each stack is the newest entry; FirstOrDefault, ToArray and Select enumerate from
    /// the top, so index 0 is the most recent command.
    /// </summary>
    private readonly Stack<IUndoRedoCommand> _undoStack = new();
    private readonly Stack<IUndoRedoCommand> _redoStack = new();
    private readonly int _maxHistorySize;
    private readonly long _maxHistoryBytes;
    /// <summary>
    /// While either flag is set, CanUndo and CanRedo are false and new commands are refused.
    /// _isPreparing covers starting handlers and a pending publication; _isExecuting covers
    /// running, adding or adopting a command.
    /// </summary>
    private bool _isExecuting;
    private bool _isPreparing;
    /// <summary>
    /// This is the command currently being run or recorded; reentrant rejection and ownership
    /// checks compare against it so it is not disposed twice.
    /// </summary>
    private IUndoRedoCommand? _activeCommand;
    /// <summary>
    /// This is 256 × 1024 × 1024 bytes, which is 256 MiB.
    /// </summary>
    public const long DefaultMaxHistoryBytes = 268_435_456L;
    /// <summary>
    /// Clear increments this value; a publication reservation saves it after Begin and refuses to
    /// adopt or maintain history if it has since changed.
    /// </summary>
    private long _clearGeneration;
    /// <summary>
    /// This is set by ReservePublication and cleared only by the reservation's Release; while set,
    /// ExecuteCommand, Undo, Redo and AddExecutedCommand do nothing.
    /// </summary>
    private PublicationReservation? _publication;
    /// <summary>
    /// Cached event args let every notification reuse the same instances.
    /// </summary>
    private static readonly PropertyChangedEventArgs s_canUndoArgs = new(nameof(CanUndo));
    private static readonly PropertyChangedEventArgs s_canRedoArgs = new(nameof(CanRedo));
    private static readonly PropertyChangedEventArgs s_undoDescArgs = new(nameof(UndoDescription));
    private static readonly PropertyChangedEventArgs s_redoDescArgs = new(nameof(RedoDescription));
    private static readonly PropertyChangedEventArgs s_undoCountArgs = new(nameof(UndoCount));
    private static readonly PropertyChangedEventArgs s_redoCountArgs = new(nameof(RedoCount));

    public bool CanUndo => _undoStack.Count > 0 && !_isExecuting && !_isPreparing;
    public bool CanRedo => _redoStack.Count > 0 && !_isExecuting && !_isPreparing;
    public string? UndoDescription => _undoStack.FirstOrDefault()?.Description;
    public string? RedoDescription => _redoStack.FirstOrDefault()?.Description;
    public int UndoCount => _undoStack.Count;
    public int RedoCount => _redoStack.Count;

    public bool IsExecuting => _isExecuting;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<CommandExecutedEventArgs>? CommandExecuted;
    public event EventHandler<CommandExecutedEventArgs>? CommandStarting;
    public event EventHandler<CommandExecutedEventArgs>? CommandFailed;

    /// <summary>
    /// A maxHistorySize of zero or less becomes 1, so the newest entry can always be kept;
    /// maxHistoryBytes must be positive or the constructor throws.
    /// </summary>
    public UndoRedoManager(int maxHistorySize = 100, long maxHistoryBytes = DefaultMaxHistoryBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxHistoryBytes);
        _maxHistorySize = Math.Max(1, maxHistorySize);
        _maxHistoryBytes = maxHistoryBytes;
    }

    /// <summary>
    /// Negative byte estimates count as zero, both here and when trimming.
    /// </summary>
    public long RetainedHistoryBytes => SumRetainedBytes(_undoStack) + SumRetainedBytes(_redoStack);

    public void ExecuteCommand(IUndoRedoCommand command)
    {
        if (command is null)
            throw new ArgumentNullException(nameof(command));
        // A reentrant call, or one made during a publication, does not run the command and does
        // not throw. The command is disposed unless it is the active command or belongs to the
        // pending publication.
        if (_isExecuting || _isPreparing || _publication is not null)
        {
            DisposeRejectedReentrantCommand(command);
            return;
        }

        // Starting handlers run with _isPreparing set, so they may add boundary commands. If a
        // handler throws, the command is disposed and never executed.
        _isPreparing = true;
        try { RaiseCommandStarting(command, CommandAction.Execute); }
        catch { DisposeRejectedReentrantCommand(command); throw; }
        finally { _isPreparing = false; }

        _isExecuting = true;
        _activeCommand = command;
        var committed = false;
        try
        {
            ExecuteHistoryCommand(command);
            // A command that reports no changes is announced as executed, then disposed without
            // being recorded, so the redo stack is left intact.
            if (command is IEffectiveHistoryCommand effective && !effective.HasChanges)
            {
                RaiseCommandEventSafely(CommandExecuted, command, CommandAction.Execute, nameof(CommandExecuted));
                DisposeRetiredCommand(command);
                return;
            }

            PushOrMergeExecutedCommand(command);
            // Once the command is on the undo stack, the history owns it, so the catch below must
            // not dispose it.
            committed = true;
            MaintainAcceptedHistory();
            RaiseCommandEventSafely(CommandExecuted, command, CommandAction.Execute, nameof(CommandExecuted));
        }
        catch
        {
            // On failure CommandFailed is raised, the command is disposed only if it never reached
            // the stack, and the exception is rethrown.
            RaiseCommandEventSafely(CommandFailed, command, CommandAction.Execute, nameof(CommandFailed));
            if (!committed) DisposeRetiredCommand(command);
            throw;
        }
        finally
        {
            // This runs on every path, including the no-change return, so the flags are always
            // reset and observers are always notified.
            _activeCommand = null;
            _isExecuting = false;
            OnPropertiesChanged();
        }
    }

    public void Undo()
    {
        // Undo silently does nothing when there is nothing to undo, when the manager is busy, or
        // when a publication is pending.
        if (!CanUndo || _publication is not null) return;

        // The top is only peeked here, so a throwing starting handler propagates before anything
        // is popped or any flag is set.
        var nextCommand = _undoStack.Peek();
        _isPreparing = true;
        try { RaiseCommandStarting(nextCommand, CommandAction.Undo); }
        finally { _isPreparing = false; }
        _isExecuting = true;
        IUndoRedoCommand? command = null;

        try
        {
            command = _undoStack.Pop();
            _activeCommand = command;
            if (command is ITransactionalHistoryCommand transactional)
                transactional.UndoInHistory();
            else
                command.Undo();
            _redoStack.Push(command);
            // Clearing the local once the command is on redo means the catch only puts back a
            // command whose undo threw, never one already moved.
            command = null;
            RaiseCommandEventSafely(CommandExecuted, _redoStack.Peek(), CommandAction.Undo, nameof(CommandExecuted));
        }
        catch
        {
            // The failed command goes back on the undo stack so the undo can be retried.
            if (command is not null)
            {
                _undoStack.Push(command);
                RaiseCommandEventSafely(CommandFailed, command, CommandAction.Undo, nameof(CommandFailed));
            }
            throw;
        }
        finally
        {
            _activeCommand = null;
            _isExecuting = false;
            OnPropertiesChanged();
        }
    }

    public void Redo()
    {
        if (!CanRedo || _publication is not null) return;

        // As in Undo, a throwing starting handler leaves both stacks untouched.
        var nextCommand = _redoStack.Peek();
        _isPreparing = true;
        try { RaiseCommandStarting(nextCommand, CommandAction.Redo); }
        finally { _isPreparing = false; }
        // A boundary addition made by a starting handler is a new edit that discards redo, so the
        // announced redo no longer exists and nothing is reapplied.
        if (!_redoStack.TryPeek(out var current) || !ReferenceEquals(current, nextCommand))
        {
            OnPropertiesChanged();
            return;
        }
        _isExecuting = true;
        IUndoRedoCommand? command = null;

        try
        {
            // A redone command goes back on undo without clearing the redo stack, so the remaining
            // entries can still be redone in turn.
            command = _redoStack.Pop();
            _activeCommand = command;
            ExecuteHistoryCommand(command);
            _undoStack.Push(command);
            command = null;
            RaiseCommandEventSafely(CommandExecuted, _undoStack.Peek(), CommandAction.Redo, nameof(CommandExecuted));
        }
        catch
        {
            // A failed redo is returned to the redo stack so the redo can be retried.
            if (command is not null)
            {
                _redoStack.Push(command);
                RaiseCommandEventSafely(CommandFailed, command, CommandAction.Redo, nameof(CommandFailed));
            }
            throw;
        }
        finally
        {
            _activeCommand = null;
            _isExecuting = false;
            OnPropertiesChanged();
        }
    }

    /// <summary>
    /// Transactional commands run through ExecuteInHistory and all others through Execute; both
    /// ExecuteCommand and Redo use this.
    /// </summary>
    private static void ExecuteHistoryCommand(IUndoRedoCommand command)
    {
        if (command is ITransactionalHistoryCommand transactional)
            transactional.ExecuteInHistory();
        else
            command.Execute();
    }

    public void Clear()
    {
        // Bumping the counter first invalidates any outstanding publication reservation. Dispose
        // errors are collected so every command is still disposed and both stacks emptied before
        // one AggregateException is thrown.
        _clearGeneration = unchecked(_clearGeneration + 1);
        List<Exception>? errors = null;
        foreach (var command in _undoStack)
        {
            try { command.Dispose(); }
            catch (Exception ex) { (errors ??= []).Add(ex); }
        }
        foreach (var command in _redoStack)
        {
            try { command.Dispose(); }
            catch (Exception ex) { (errors ??= []).Add(ex); }
        }
        _undoStack.Clear();
        _redoStack.Clear();
        try { OnPropertiesChanged(); }
        catch (Exception ex) { (errors ??= []).Add(ex); }
        if (errors is not null)
            throw new AggregateException("Undo/redo history cleanup failed.", errors);
    }

    /// <summary>
    /// Redo entries are popped and disposed newest first until the stack is empty.
    /// </summary>
    private void DisposeAndClearRedoStack()
    {
        while (_redoStack.TryPop(out var command)) DisposeRetiredCommand(command);
    }

    /// <summary>
    /// Dispose failures are logged and swallowed, so retiring a command never throws to the caller.
    /// </summary>
    private static void DisposeRetiredCommand(IUndoRedoCommand command)
    {
        try { command.Dispose(); }
        catch (Exception ex) { DiagnosticsLogger.Error(nameof(UndoRedoManager) + ".RetiredDispose", ex); }
    }

    /// <summary>
    /// Redo is emptied first, so LimitHistorySize starts from a redo byte total of zero when called
    /// from here. Trim failures are only logged because the new command is already recorded.
    /// </summary>
    private void MaintainAcceptedHistory()
    {
        DisposeAndClearRedoStack();
        try { LimitHistorySize(); }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(nameof(UndoRedoManager) + ".HistoryMaintenance", ex);
        }
    }

    /// <summary>
    /// If CanMergeWith or MergeWith throws or returns null, the error is logged and the command is
    /// pushed separately. On success the result replaces the top, and whichever input is not the
    /// result is disposed. For example, if MergeWith returns lastCommand, only the incoming command
    /// is disposed.
    /// </summary>
    private void PushOrMergeExecutedCommand(IUndoRedoCommand command)
    {
        if (_undoStack.Count == 0)
        {
            _undoStack.Push(command);
            return;
        }

        var lastCommand = _undoStack.Peek();
        IUndoRedoCommand mergedCommand;
        try
        {
            if (!lastCommand.CanMergeWith(command))
            {
                _undoStack.Push(command);
                return;
            }
            mergedCommand = lastCommand.MergeWith(command) ?? throw new InvalidOperationException("MergeWith returned null.");
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(nameof(UndoRedoManager) + ".Merge", ex);
            _undoStack.Push(command);
            return;
        }

        _undoStack.Pop();
        _undoStack.Push(mergedCommand);
        if (!ReferenceEquals(lastCommand, mergedCommand)) DisposeRetiredCommand(lastCommand);
        if (!ReferenceEquals(command, mergedCommand)) DisposeRetiredCommand(command);
    }

    /// <summary>
    /// Descriptions come newest first, matching the order of the stack.
    /// </summary>
    public IEnumerable<string> GetUndoHistory() => _undoStack.Select(c => c.Description);
    public IEnumerable<string> GetRedoHistory() => _redoStack.Select(c => c.Description);

    /// <summary>
    /// This keeps at most _maxHistorySize entries, newest first, and stops at the first older entry
    /// that would push the total past the byte cap; the newest entry is kept even alone over the
    /// cap. For example, with a 100-byte cap and no redo, entries of 60, 30 and 20 keep 60 then 90,
    /// while 20 would make 110, so the oldest entry is dropped.
    /// </summary>
    private void LimitHistorySize()
    {
        long total = SumRetainedBytes(_redoStack);
        var commands = _undoStack.ToArray();
        int retained = Math.Min(_maxHistorySize, commands.Length);
        long undoTotal = total;
        for (int index = 0; index < retained; index++)
        {
            long retainedBytes = Math.Max(0L, commands[index].EstimatedRetainedBytes);
            if (index > 0 && undoTotal + retainedBytes > _maxHistoryBytes)
            {
                retained = index;
                break;
            }
            undoTotal += retainedBytes;
        }
        // When nothing is dropped, the stack is left as it is.
        if (retained == commands.Length) return;

        // Retained entries are pushed from oldest to newest, which rebuilds the stack in its
        // original order.
        _undoStack.Clear();
        for (int index = retained - 1; index >= 0; index--)
            _undoStack.Push(commands[index]);
        // Dropped entries are disposed only after the stack no longer holds them.
        for (int index = retained; index < commands.Length; index++)
            DisposeRetiredCommand(commands[index]);
    }

    private static long SumRetainedBytes(IEnumerable<IUndoRedoCommand> commands)
    {
        long total = 0;
        foreach (var command in commands)
            total += Math.Max(0L, command.EstimatedRetainedBytes);
        return total;
    }

    /// <summary>
    /// This records a command that has already been applied elsewhere. When busy it returns false
    /// and does not dispose the command, so the caller keeps ownership.
    /// </summary>
    public bool AddExecutedCommand(IUndoRedoCommand command)
    {
        if (command is null)
            throw new ArgumentNullException(nameof(command));
        if (_isExecuting || _isPreparing || _publication is not null)
            return false;
        return AddExecutedCommandCore(command);
    }

    /// <summary>
    /// This is accepted only while starting handlers run, before execution. A command that belongs
    /// to the pending publication is refused, so it cannot enter history twice.
    /// </summary>
    bool ICommandBoundaryHistorySink.AddExecutedCommandAtBoundary(IUndoRedoCommand command)
    {
        if (command is null)
            throw new ArgumentNullException(nameof(command));
        if (!_isPreparing || _isExecuting || _publication?.Group.OwnsCommand(command) == true)
            return false;
        return AddExecutedCommandCore(command);
    }

    /// <summary>
    /// _isExecuting is set so reentrant calls made during the push are refused. Like a new edit,
    /// this clears redo and trims history, and it always returns true.
    /// </summary>
    private bool AddExecutedCommandCore(IUndoRedoCommand command)
    {
        _isExecuting = true;
        _activeCommand = command;
        try
        {
            PushOrMergeExecutedCommand(command);
            MaintainAcceptedHistory();
        }
        finally
        {
            _activeCommand = null;
            _isExecuting = false;
            OnPropertiesChanged();
        }
        return true;
    }

    private void DisposeRejectedReentrantCommand(IUndoRedoCommand command)
    {
        // A running command or one held by a pending publication has another owner, so it is left
        // alone.
        if (ReferenceEquals(command, _activeCommand) || _publication?.Group.OwnsCommand(command) == true)
            return;
        try { command.Dispose(); }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(nameof(UndoRedoManager) + ".ReentrantDispose", ex);
        }
    }

    /// <summary>Raises each property event independently so one observer cannot mask another.</summary>
    private void OnPropertiesChanged()
    {
        RaisePropertyChangedSafely(s_canUndoArgs);
        RaisePropertyChangedSafely(s_canRedoArgs);
        RaisePropertyChangedSafely(s_undoDescArgs);
        RaisePropertyChangedSafely(s_redoDescArgs);
        RaisePropertyChangedSafely(s_undoCountArgs);
        RaisePropertyChangedSafely(s_redoCountArgs);
    }

    /// <summary>
    /// Each handler is isolated, and failures are logged rather than thrown, so one observer cannot
    /// stop the others or undo a finished step.
    /// </summary>
    private void RaiseCommandEventSafely(EventHandler<CommandExecutedEventArgs>? handlers,
        IUndoRedoCommand command, CommandAction action, string eventName)
    {
        if (handlers is null) return;
        var args = new CommandExecutedEventArgs(command, action);
        foreach (var EventHandler in handlers.GetInvocationList().Cast<EventHandler<CommandExecutedEventArgs>>())
        {
            try { EventHandler(this, args); }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(nameof(UndoRedoManager) + $".{eventName}", ex);
            }
        }
    }

    /// <summary>
    /// Every starting handler runs even if an earlier one throws. After all have run, the first
    /// exception is rethrown with its original stack trace and the rest are only logged; callers
    /// treat this as a refusal.
    /// </summary>
    private void RaiseCommandStarting(IUndoRedoCommand command, CommandAction action)
    {
        var handlers = CommandStarting;
        if (handlers is null) return;

        var args = new CommandExecutedEventArgs(command, action);
        Exception? first = null;
        foreach (var handler in handlers.GetInvocationList().Cast<EventHandler<CommandExecutedEventArgs>>())
        {
            try
            {
                handler(this, args);
            }
            catch (Exception ex)
            {
                first ??= ex;
                DiagnosticsLogger.Error(nameof(UndoRedoManager) + ".CommandStarting", ex);
            }
        }
        if (first is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(first).Throw();
    }

    private void RaisePropertyChangedSafely(PropertyChangedEventArgs args)
    {
        var subscribers = PropertyChanged;
        if (subscribers is null) return;
        foreach (var EventHandler in subscribers.GetInvocationList().Cast<PropertyChangedEventHandler>())
        {
            try { EventHandler(this, args); }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(nameof(UndoRedoManager) + ".PropertyChanged", ex);
            }
        }
    }

    bool ICommandPublicationHistory.OwnsPublicationCommand(IUndoRedoCommand command)
    {
        // Ownership is checked by reference against the active command, the pending publication
        // and both stacks; Prepare uses this to refuse commands a history already holds.
        return ReferenceEquals(_activeCommand, command)
            || _publication?.Group.OwnsCommand(command) == true
            || _undoStack.Any(item => ReferenceEquals(item, command))
            || _redoStack.Any(item => ReferenceEquals(item, command));
    }

    ICommandHistoryReservation ICommandPublicationHistory.ReservePublication(
        IUndoRedoCommand command, CommandHistoryPublication group)
    {
        if (_isPreparing || _isExecuting || _publication is not null)
            throw new InvalidOperationException("Undo history is busy preparing or executing another command.");

        var reservation = new PublicationReservation(this, command, group);
        // Setting both fields blocks every other command on this manager until the reservation is
        // released.
        _isPreparing = true;
        _publication = reservation;
        return reservation;
    }

    internal static void DisposeUnpublishedCommand(IUndoRedoCommand command)
        => DisposeRetiredCommand(command);

    /// <summary>
    /// CommandHistoryPublication drives the calls in this order: Begin, Activate, EnsureValid,
    /// Adopt on commit, Complete, FinishExecution, Notify, Release.
    /// </summary>
    private sealed class PublicationReservation : ICommandHistoryReservation
    {
        private readonly UndoRedoManager _owner;
        private readonly IUndoRedoCommand _command;
        private readonly CommandHistoryPublication _group;
        private long _generation;
        private bool _started;
        private bool _adopted;
        private bool _completed;

        public PublicationReservation(UndoRedoManager owner, IUndoRedoCommand command,
            CommandHistoryPublication group)
        {
            _owner = owner;
            _command = command;
            _group = group;
        }

        public CommandHistoryPublication Group => _group;

        public void Begin()
        {
            // This is set before the handlers run, so a handler that throws still receives a
            // matching CommandFailed from Complete.
            _started = true;
            _owner.RaiseCommandStarting(_command, CommandAction.Execute);
            // Read after the starting handlers, so the reservation is bound to the
            // history they leave behind.
            _generation = _owner._clearGeneration;
        }

        public void Activate()
        {
            // Room for Adopt's push is reserved in advance. The switch from preparing to executing
            // then makes boundary additions refuse.
            _owner._undoStack.EnsureCapacity(_owner._undoStack.Count + 1);
            _owner._isPreparing = false;
            _owner._isExecuting = true;
            _owner._activeCommand = _command;
        }

        public void EnsureValid()
        {
            // Validation fails if this reservation was completed or replaced, if the manager is
            // not executing this command, or if the history was cleared since Begin.
            if (_completed || !ReferenceEquals(_owner._publication, this) ||
                !_owner._isExecuting || !ReferenceEquals(_owner._activeCommand, _command) ||
                _owner._clearGeneration != _generation)
                throw new InvalidOperationException("Undo history was invalidated during native publication.");
        }

        public bool Adopt()
        {
            // A lost reservation throws, but a cleared history returns false, so the command stays
            // owned by the publication and is disposed there. Repeated adoption returns true.
            if (_completed || !ReferenceEquals(_owner._publication, this) ||
                !_owner._isExecuting || !ReferenceEquals(_owner._activeCommand, _command))
                throw new InvalidOperationException("Undo history lost its publication reservation.");
            if (_adopted) return true;
            if (_owner._clearGeneration != _generation) return false;

            _owner._undoStack.Push(_command);
            _adopted = true;
            return true;
        }

        public void Complete(bool committed)
        {
            // Complete takes effect only once. A reservation whose Begin never ran raises no
            // event.
            if (_completed) return;
            _completed = true;
            if (!_started) return;
            // Clearing redo and trimming happen only for a committed, adopted command with no
            // Clear since Begin.
            if (committed && _adopted && _owner._clearGeneration == _generation)
                _owner.MaintainAcceptedHistory();
            _owner.RaiseCommandEventSafely(committed ? _owner.CommandExecuted : _owner.CommandFailed,
                _command, CommandAction.Execute, committed ? nameof(CommandExecuted) : nameof(CommandFailed));
        }

        public void FinishExecution()
        {
            // All three flags are reset unconditionally so the manager returns to idle.
            _owner._activeCommand = null;
            _owner._isExecuting = false;
            _owner._isPreparing = false;
        }

        public void Notify() => _owner.OnPropertiesChanged();

        public void Release()
        {
            // Release comes last, so the manager stays blocked until notifications have run.
            _owner._publication = null;
        }
    }
}

/// <summary>
/// The same args type serves starting, executed and failed events; the timestamp is UTC at
/// construction.
/// </summary>
public class CommandExecutedEventArgs : EventArgs
{
    public IUndoRedoCommand Command { get; }
    public CommandAction Action { get; }
    public DateTime Timestamp { get; }

    public CommandExecutedEventArgs(IUndoRedoCommand command, CommandAction action)
    {
        Command = command;
        Action = action;
        Timestamp = DateTime.UtcNow;
    }
}

/// <summary>
/// Publishes commands to one or more history managers only after every manager has
/// reserved its history. Disposing before <see cref="Commit"/> releases the reservations
/// and disposes each unpublished command exactly once.
/// </summary>
internal sealed class CommandHistoryPublication : IDisposable
{
    /// <summary>
    /// Reservations are kept in entry order, and every loop below follows that order.
    /// </summary>
    private readonly List<(IUndoRedoCommand Command, ICommandHistoryReservation Reservation)> _reservations = [];
    /// <summary>
    /// These are commands this publication must dispose if no history adopts them; a command is
    /// removed once it is adopted.
    /// </summary>
    private readonly HashSet<IUndoRedoCommand> _owned = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// This holds every command in the publication by reference, and OwnsCommand consults it.
    /// </summary>
    private readonly HashSet<IUndoRedoCommand> _commands = new(ReferenceEqualityComparer.Instance);
    private bool _committed;
    private bool _disposed;

    internal bool OwnsCommand(IUndoRedoCommand command) => _commands.Contains(command);

    /// <summary>
    /// Validates, reserves, and activates the history of every manager. If admission fails,
    /// the publication is disposed, which disposes every command no history already owned.
    /// </summary>
    public static CommandHistoryPublication Prepare(params (IUndoRedoManager Manager, IUndoRedoCommand Command)[] entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var publication = new CommandHistoryPublication();
        try
        {
            // Ownership is computed before any validation, so a failure caught below still
            // disposes each entry's command that no history holds, for example after a null
            // manager throws.
            var histories = entries.Select(entry => entry.Manager as ICommandPublicationHistory).ToArray();
            foreach (var entry in entries)
                if (entry.Command is not null &&
                    !histories.Any(history => history?.OwnsPublicationCommand(entry.Command) == true))
                    publication._owned.Add(entry.Command);
            if (entries.Length == 0)
                throw new ArgumentException("At least one history publication is required.", nameof(entries));
            var managers = new HashSet<IUndoRedoManager>(ReferenceEqualityComparer.Instance);
            foreach (var (manager, command) in entries)
            {
                ArgumentNullException.ThrowIfNull(manager);
                ArgumentNullException.ThrowIfNull(command);
                if (!managers.Add(manager) || !publication._commands.Add(command))
                    throw new ArgumentException("Each publication requires a distinct manager and command.", nameof(entries));
                // A command already held by any history is refused, so it is never pushed or
                // disposed twice.
                if (!publication._owned.Contains(command))
                    throw new InvalidOperationException("A publication command is already owned by a history.");
                if (manager is not ICommandPublicationHistory)
                    throw new NotSupportedException("The undo history does not support atomic command publication.");
            }
            // If a later ReservePublication throws, the earlier reservations are already listed,
            // and Dispose resets their flags and releases them without raising events.
            for (int index = 0; index < entries.Length; index++)
                publication._reservations.Add((entries[index].Command, histories[index]!.ReservePublication(entries[index].Command, publication)));
            // Every reservation begins before any is activated, so no manager moves
            // from preparing to executing while another can still refuse.
            foreach (var (_, reservation) in publication._reservations) reservation.Begin();
            foreach (var (_, reservation) in publication._reservations) reservation.Activate();
            // This catches a history cleared by a later reservation's starting handlers after an
            // earlier one had read its counter.
            publication.EnsureValid();
            return publication;
        }
        catch (Exception primary)
        {
            // If cleanup also fails, both exceptions are combined; otherwise the original
            // exception is rethrown.
            try { publication.Dispose(); }
            catch (Exception cleanup) { throw new AggregateException("Command publication admission and cleanup failed.", primary, cleanup); }
            throw;
        }
    }

    public void EnsureValid()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_committed) throw new InvalidOperationException("Command publication has already committed.");
        foreach (var (_, reservation) in _reservations) reservation.EnsureValid();
    }

    /// <summary>
    /// Commit only adopts commands; history maintenance and events happen in Dispose. A command
    /// refused by a cleared history stays in _owned and is disposed later.
    /// </summary>
    public void Commit()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_committed) return;
        foreach (var (command, reservation) in _reservations)
            // Once a manager adopts its command, that history disposes it; this
            // publication no longer owns it.
            if (reservation.Adopt()) _owned.Remove(command);
        _committed = true;
    }

    public void Dispose()
    {
        // Dispose completes each reservation, disposes unadopted commands, resets flags, notifies,
        // then releases. Errors are collected and thrown together at the end.
        if (_disposed) return;
        _disposed = true;
        List<Exception>? errors = null;
        foreach (var (_, reservation) in _reservations)
        {
            try { reservation.Complete(_committed); }
            catch (Exception exception) { (errors ??= []).Add(exception); }
        }
        foreach (var command in _owned)
            UndoRedoManager.DisposeUnpublishedCommand(command);
        _owned.Clear();
        // Flags are reset before notifying, so observers read idle values for CanUndo and CanRedo.
        foreach (var (_, reservation) in _reservations) reservation.FinishExecution();
        try
        {
            foreach (var (_, reservation) in _reservations)
            {
                try { reservation.Notify(); }
                catch (Exception exception) { (errors ??= []).Add(exception); }
            }
        }
        finally
        {
            // Release runs in finally, so no manager stays reserved after disposal.
            foreach (var (_, reservation) in _reservations) reservation.Release();
        }
        if (errors is not null)
            throw new AggregateException("Command publication completion failed.", errors);
    }
}
