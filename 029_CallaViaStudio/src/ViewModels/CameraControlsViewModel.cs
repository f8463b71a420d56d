/*
 * Loads and edits a camera's adjustable controls through an injected service and shows them as
 * observable rows. LoadAsync opens a session for a device path and retires the previous one. Reads
 * and writes are chained onto one operation task, so they run one after another. A row edit calls
 * QueueValue, which records it and restarts a 50 ms timer, and the tick sends the queued edits as
 * one WriteAsync batch. Each write returns a fresh snapshot that is merged into the rows, and work
 * from a retired session is dropped by comparing session references.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Commands;

namespace CallaVia.Studio.ViewModels;

public sealed class CameraControlsViewModel : BaseViewModel, IDisposable
{
    private readonly ICameraControlsService _service;
    /// <summary>
    /// pending holds edits not yet sent, while requested holds edits not yet confirmed by a
    /// finished write; in both, the last value per control id wins.
    /// </summary>
    private readonly Dictionary<uint, int> pending = new();
    private readonly Dictionary<uint, int> requested = new();

    /// <summary>
    /// The session object acts as the identity of the current load, and IsCurrent compares against
    /// it before any async result touches state.
    /// </summary>
    private CancellationTokenSource? session;
    private DispatcherTimer? debounce;
    /// <summary>
    /// Tail of the work chain: every new read or write awaits this task before starting.
    /// </summary>
    private Task operation = Task.CompletedTask;
    private string? path;
    private bool disposed;
    private bool loading;
    private string? error;

    public CameraControlsViewModel(ICameraControlsService service)
    {
        _service = service;
        RefreshCommand = new AsyncCommand(() => LoadAsync(path, true));
    }

    public ObservableCollection<CameraControlViewModel> Controls { get; } = new();
    public bool IsSupported => _service?.IsSupported ?? false;
    public ICommand RefreshCommand { get; }
    public bool IsLoading => loading;
    public bool HasError => error != null;
    public string? Error => error;
    public bool IsEmpty => !loading && !HasError && Controls.Count == 0;

    public Task LoadAsync(string? path, bool force = false)
    {
        // Without force, a repeat call for the same path while a session exists returns the
        // running operation and does not reload; RefreshCommand passes true.
        if (disposed || !IsSupported || (!force && session != null && this.path == path))
        {
            return operation;
        }

        RetireSession();
        this.path = path;
        Controls.Clear();
        error = null;
        // A null or blank path clears the rows and creates no session, so edits are ignored until
        // a real path is loaded.
        loading = !string.IsNullOrWhiteSpace(path);
        NotifyState();
        if (!loading)
        {
            return operation;
        }

        var localSession = new CancellationTokenSource();
        session = localSession;
        // The read awaits the previous operation, so a retired read or write ends before the new
        // device is touched.
        return operation = ReadAsync(operation, path!, localSession, localSession.Token);
    }

    private async Task ReadAsync(
        Task preceding, string path, CancellationTokenSource workSession, CancellationToken token)
    {
        try
        {
            await preceding;
            token.ThrowIfCancellationRequested();
            var snapshot = await _service.ReadControlsAsync(path, token);
            // LoadAsync or Dispose may have replaced the session while the service was reading; in
            // that case the snapshot is discarded.
            if (!IsCurrent(workSession))
            {
                return;
            }

            ApplySnapshot(snapshot);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Only errors other than this session's own cancellation reach here, and they are
            // shown only if the session is still current.
            if (IsCurrent(workSession))
            {
                error = exception.Message;
            }
        }
        finally
        {
            if (IsCurrent(workSession))
            {
                loading = false;
                NotifyState();
            }
        }
    }

    private bool IsCurrent(CancellationTokenSource workSession)
    {
        // Both checks are needed, because Dispose sets disposed and also clears session.
        return !disposed && ReferenceEquals(session, workSession);
    }

    private void ApplySnapshot(ImmutableArray<CameraControlDescriptor> snapshot)
    {
        // Rows whose id is missing from the snapshot are removed first. Existing rows are then
        // updated in place so their bindings stay attached, and new ids are appended.
        foreach (var removed in Controls
            .Where(row => !snapshot.Any(control => control.Id == row.Id))
            .ToArray())
        {
            Controls.Remove(removed);
        }

        foreach (var descriptor in snapshot)
        {
            var existing = Controls.FirstOrDefault(control => control.Id == descriptor.Id);
            if (existing == null)
            {
                Controls.Add(new CameraControlViewModel(descriptor, QueueValue));
            }
            else
            {
                // If the control still has an unconfirmed edit, the row keeps the user's value
                // instead of the snapshot's value.
                existing.Apply(descriptor, requested.ContainsKey(descriptor.Id));
            }
        }
    }

    private void QueueValue(CameraControlViewModel control, int value)
    {
        // Edits that arrive with no session, from rows no longer listed, or for controls that
        // cannot be written are dropped.
        if (disposed || session == null || !Controls.Contains(control) || !control.CanWrite)
        {
            return;
        }

        pending[control.Id] = value;
        requested[control.Id] = value;
        if (debounce == null)
        {
            debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            debounce.Tick += OnDebounceTick;
        }

        // Stop then Start restarts the interval, so a slider drag that produces several values
        // within 50 ms sends only the last one per control.
        debounce.Stop();
        debounce.Start();
    }

    private void OnDebounceTick(object? sender, EventArgs args)
    {
        _ = FlushPendingChangesAsync();
    }

    internal Task FlushPendingChangesAsync()
    {
        debounce?.Stop();
        if (disposed || session == null || path == null || pending.Count == 0)
        {
            return operation;
        }

        // While a read or an earlier write is still running, the timer is restarted to retry later
        // and no second batch is chained. Pending keeps collecting edits in the meantime.
        if (!operation.IsCompleted)
        {
            debounce?.Start();
            return operation;
        }

        // The queue is copied and cleared before writing, so edits made during the write go into
        // the next batch.
        var edits = pending.ToArray();
        pending.Clear();
        return operation = WriteAsync(operation, path, session, session.Token, edits);
    }

    private async Task WriteAsync(
        Task preceding, string path, CancellationTokenSource workSession,
        CancellationToken token, KeyValuePair<uint, int>[] edits)
    {
        try
        {
            await preceding;
            foreach (var edit in edits)
            {
                token.ThrowIfCancellationRequested();
                // Edits are sent one at a time in queue order, and each call returns a full
                // snapshot of the controls.
                var snapshot = await _service.SetValueAsync(path, edit.Key, edit.Value, token);
                if (!IsCurrent(workSession))
                {
                    return;
                }

                // The finished camera write clears its requested value. A newer
                // queued edit for the same control is preserved.
                if (requested.TryGetValue(edit.Key, out var latest) && latest == edit.Value)
                {
                    requested.Remove(edit.Key);
                }

                ApplySnapshot(snapshot);
            }

            if (IsCurrent(workSession))
            {
                error = null;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (IsCurrent(workSession))
            {
                error = exception.Message;
                // After a failure, every row reverts to its last read value and both queues are
                // emptied, so no edit is retried.
                foreach (var control in Controls)
                {
                    control.RestoreCurrentValue();
                }

                pending.Clear();
                requested.Clear();
            }
        }
        finally
        {
            if (IsCurrent(workSession))
            {
                NotifyState();
            }
        }
    }

    private void NotifyState()
    {
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(IsEmpty));
    }

    private void RetireSession()
    {
        debounce?.Stop();
        pending.Clear();
        var retired = session;
        requested.Clear();
        session = null;
        if (retired == null)
        {
            return;
        }

        retired.Cancel();
        // The cancelled source is disposed only after the chained operation finishes, so awaiting
        // code never uses a disposed token.
        _ = DisposeSessionAsync(retired, operation);
    }

    private static async Task DisposeSessionAsync(CancellationTokenSource retired, Task operation)
    {
        try
        {
            await operation;
        }
        finally
        {
            retired.Dispose();
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Setting disposed first makes IsCurrent false for any work still in flight, so that work
        // changes nothing afterwards.
        disposed = true;
        RetireSession();
        if (debounce != null)
        {
            debounce.Tick -= OnDebounceTick;
        }

        debounce = null;
        Controls.Clear();
    }
}

/// <summary>
/// One control row. The descriptor holds what the device last reported, value holds the local edit,
/// and change reports each accepted edit to the owner.
/// </summary>
public sealed class CameraControlViewModel : BaseViewModel
{
    private CameraControlDescriptor descriptor;
    private readonly Action<CameraControlViewModel, int> change;
    private int value;

    internal CameraControlViewModel(
        CameraControlDescriptor descriptor, Action<CameraControlViewModel, int> change)
    {
        this.descriptor = descriptor;
        this.change = change;
        // A control with no reported value starts at Minimum, and DisplayValue shows a dash until
        // a value is read.
        value = descriptor.CurrentValue ?? descriptor.Minimum;
    }

    public uint Id => descriptor.Id;
    public string Name => descriptor.Name;
    public int Minimum => descriptor.Minimum;
    public int Maximum => descriptor.Maximum;
    public int DefaultValue => descriptor.DefaultValue;
    public int Step => descriptor.Step;
    public bool IsInteger => descriptor.Kind == CameraControlKind.Integer;
    public bool IsBoolean => descriptor.Kind == CameraControlKind.Boolean;
    public bool IsMenu => descriptor.Kind == CameraControlKind.Menu;
    public bool CanWrite => descriptor.CanWrite;
    public bool IsReadOnly => (descriptor.Flags & CameraControlFlags.ReadOnly) != 0;
    public bool IsUnavailable =>
        (descriptor.Flags & (CameraControlFlags.Disabled
            | CameraControlFlags.Grabbed | CameraControlFlags.Inactive)) != 0;
    public bool HasReadError => descriptor.ReadError != null;
    public string DisplayValue => descriptor.CurrentValue == null
        ? "—" : value.ToString(CultureInfo.CurrentCulture);
    public ImmutableArray<CameraControlChoice> Choices => descriptor.Choices;

    public double Value
    {
        get => value;
        set
        {
            if (!CanWrite || !double.IsFinite(value))
            {
                return;
            }

            // The input is snapped to the nearest step within range. Example with Minimum 0,
            // Maximum 10, Step 3 and input 8: 8/3 rounds to 3, which gives 9; lastStep is 10/3*3 =
            // 9, so the result is 9. An input of 11 is first clamped to 10 and also gives 9. The
            // long arithmetic avoids int overflow on very wide ranges.
            var stepCount = Math.Round((Math.Clamp(value, Minimum, Maximum) - Minimum) / Step);
            var requested = Minimum + (long)stepCount * Step;
            var lastStep = Minimum + ((long)Maximum - Minimum) / Step * Step;
            var rounded = (int)Math.Clamp(requested, Minimum, lastStep);
            // When the snapped value equals the current one, there is no notification and no
            // write, so binding echoes do not queue edits.
            if (this.value == rounded)
            {
                return;
            }

            this.value = rounded;
            NotifyValue();
            change(this, rounded);
        }
    }

    public bool IsChecked
    {
        get => value != 0;
        // The checkbox maps to 1 or 0 and still passes through the snapping and write rules of
        // Value.
        set => Value = value ? 1 : 0;
    }

    public CameraControlChoice? SelectedChoice
    {
        // This is null when the current value matches no menu entry.
        get => Choices.FirstOrDefault(choice => choice.Value == value);
        set
        {
            if (value != null)
            {
                Value = value.Value;
            }
        }
    }

    internal void Apply(CameraControlDescriptor descriptor, bool preserveEdit)
    {
        this.descriptor = descriptor;
        if (!preserveEdit)
        {
            value = descriptor.CurrentValue ?? descriptor.Minimum;
        }

        // An empty property name signals that every property changed, because a new descriptor can
        // change any of them.
        OnPropertyChanged(string.Empty);
    }

    internal void RestoreCurrentValue()
    {
        // This is used after a failed write to drop the unconfirmed edit and show the device's
        // last reported value again.
        value = descriptor.CurrentValue ?? Minimum;
        NotifyValue();
    }

    private void NotifyValue()
    {
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(DisplayValue));
        OnPropertyChanged(nameof(IsChecked));
        OnPropertyChanged(nameof(SelectedChoice));
    }
}
