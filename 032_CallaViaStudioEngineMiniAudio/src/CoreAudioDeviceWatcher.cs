/*
 * Watches CoreAudio for device-list, default-device, per-device name and alive changes, and calls
 * a supplied action whenever one occurs. Run registers listeners on the system object, then
 * per-device listeners through SynchronizeDevices, and loops on a stop-or-wake wait that
 * resynchronizes and republishes after each wake. The native OnPropertyChanged callback receives
 * only a token and finds its CallbackState through the static Callbacks map. That means the action
 * can run on both the CoreAudio callback thread and the worker thread. Shutdown must go in this
 * order: remove the token, drain in-flight callbacks, then remove every listener.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.MiniAudio;

internal static partial class CoreAudioDeviceWatcher
{
    /// <summary>
    /// Object id for system-wide properties; device lists containing it are rejected, and BadObject
    /// on it is never treated as benign.
    /// </summary>
    internal const uint SystemObject = 1;
    internal const uint Devices = 0x6465_7623;       // 'dev#'
    internal const uint DefaultInput = 0x6449_6E20;  // 'dIn '
    internal const uint DefaultOutput = 0x644F_7574; // 'dOut'
    internal const uint Name = 0x6C6E_616D;          // 'lnam'
    internal const uint Alive = 0x6C69_766E;         // 'livn'
    /// <summary>
    /// Returned for an object that no longer exists; for device objects this means the device
    /// vanished and is tolerated.
    /// </summary>
    internal const int BadObject = 0x216F_626A;      // '!obj'
    /// <summary>
    /// Makes GetDevices retry, because the list size changed between the size query and the data
    /// read.
    /// </summary>
    private const int BadPropertySize = 0x2173_697A; // '!siz'
    /// <summary>
    /// Keyed by the token passed to native code, so the callback can reach managed state through a
    /// plain integer; entries are removed before draining, so late callbacks become no-ops.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, CallbackState> Callbacks = [];
    private const string Library = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";

    /// <summary>
    /// Sequential layout of three 32-bit fields, passed by reference to the native property APIs;
    /// Element stays 0 because no constructor sets it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal readonly struct PropertyAddress
    {
        internal readonly uint Selector;
        internal readonly uint Scope = 0x676C_6F62; // 'glob'
        internal readonly uint Element;

        internal PropertyAddress(uint selector) => Selector = selector;
    }
    /// <summary>
    /// Last issued token; starts at 0 so the first token is 1 and 0 is never handed out.
    /// </summary>
    private static long _nextToken;
    /// <summary>
    /// The same function pointer goes to every Add and Remove; removal matches on the exact
    /// listener and token pair.
    /// </summary>
    private static readonly unsafe nint Listener = (nint)(delegate* unmanaged[Cdecl]<uint, uint, nint, nint, int>)&OnPropertyChanged;

    internal static void Run(Action changed, CancellationToken stop)
    {
        if (NativeAudioContext.GetBackend() != MiniAudioEx.Native.ma_backend.coreaudio)
            throw new PlatformNotSupportedException("CoreAudio device notifications require macOS 14+ on Apple Silicon.");
        Run(changed, stop, new NativeApi());
    }

    /// <summary>
    /// The IHalApi overload lets the native calls be replaced; cancellation is checked between
    /// steps so a stop during setup skips the rest, and the finally block still removes what was
    /// added.
    /// </summary>
    internal static void Run(Action changed, CancellationToken stop, IHalApi api)
    {
        ArgumentNullException.ThrowIfNull(changed);
        ArgumentNullException.ThrowIfNull(api);
        if (stop.IsCancellationRequested) return;
        // The using scope ends after the finally block, so Wake is disposed only after
        // CloseAndDrain has waited out every callback.
        using var state = new CallbackState(changed);
        List<Registration> registrations = [];
        var token = AllocateToken();
        // Tokens are unique per allocation, so a failed add means an identity collision rather
        // than a normal condition.
        if (!Callbacks.TryAdd(token, state))
            throw new InvalidOperationException("CoreAudio callback identity was reused.");
        try
        {
            Register(api, registrations, token, SystemObject, Devices);
            if (stop.IsCancellationRequested) return;
            Register(api, registrations, token, SystemObject, DefaultInput);
            if (stop.IsCancellationRequested) return;
            Register(api, registrations, token, SystemObject, DefaultOutput);
            // Initial sync and publish give the caller one notification with the starting state;
            // the worker publishes itself, so it does not wake itself.
            SynchronizeDevices(api, registrations, token, stop);
            if (!stop.IsCancellationRequested) state.Publish(wakeWorker: false);
            // Index 0 is the stop handle, so WaitAny returning 0 means cancellation.
            WaitHandle[] handles = [stop.WaitHandle, state.Wake];
            while (!stop.IsCancellationRequested)
            {
                state.ThrowIfFailed();
                if (WaitHandle.WaitAny(handles) == 0) break;
                state.ThrowIfFailed();
                SynchronizeDevices(api, registrations, token, stop);
                if (!stop.IsCancellationRequested) state.Publish(wakeWorker: false);
            }
            state.ThrowIfFailed();
        }
        finally
        {
            // Removing the token first stops new callbacks from reaching state; CloseAndDrain then
            // waits for ones already inside Publish before listeners are removed.
            Callbacks.TryRemove(token, out _);
            state.CloseAndDrain();
            RemoveAll(api, registrations, token);
        }
        // Surfaces a failure recorded while draining, after the loop had already exited.
        state.ThrowIfFailed();
    }

    /// <summary>
    /// Ignores which object and addresses changed: any notification triggers a full
    /// resynchronization on the worker. Exceptions cannot cross this unmanaged boundary, so they
    /// are stored on the state, or dropped if the token is already gone; it always returns 0.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static int OnPropertyChanged(uint objectId, uint addressCount, nint addresses, nint token)
    {
        try
        {
            if (Callbacks.TryGetValue(token, out var state)) state.Publish(wakeWorker: true);
        }
        catch (Exception exception)
        {
            if (Callbacks.TryGetValue(token, out var state)) state.Fail(exception);
        }
        return 0;
    }

    /// <summary>
    /// Compare-and-swap loop so concurrent callers get distinct tokens; stopping at nint.MaxValue
    /// keeps the cast from overflowing. Example: _nextToken 0 becomes 1 and 1 is returned.
    /// </summary>
    private static nint AllocateToken()
    {
        long current;
        do
        {
            current = Volatile.Read(ref _nextToken);
            if (current == nint.MaxValue) throw new InvalidOperationException("CoreAudio callback identity space is exhausted.");
        } while (Interlocked.CompareExchange(ref _nextToken, current + 1, current) != current);
        return (nint)(current + 1);
    }

    internal interface IHalApi
    {
        int Add(uint objectId, PropertyAddress address, nint listener, nint token);
        int Remove(uint objectId, PropertyAddress address, nint listener, nint token);
        uint[] GetDevices();
    }

    /// <summary>
    /// Removes registrations for devices no longer listed, keeping system ones, then ensures each
    /// listed device has Name and Alive listeners. Example: registered devices 39 and 40, listed 40
    /// and 41: 39's listeners are removed, 41 gains both, 40 is untouched. The backward walk keeps
    /// RemoveAt from shifting unvisited indices.
    /// </summary>
    private static void SynchronizeDevices(
        IHalApi api,
        List<Registration> registrations,
        nint token,
        CancellationToken stop)
    {
        if (stop.IsCancellationRequested) return;
        // The set drops duplicate ids so each device is registered once.
        HashSet<uint> devices = [];
        foreach (var device in api.GetDevices()) devices.Add(device);
        if (devices.Contains(0) || devices.Contains(SystemObject))
            throw new InvalidDataException("CoreAudio returned an invalid device object identity.");
        for (var i = registrations.Count - 1; i >= 0; i--)
        {
            var registration = registrations[i];
            if (registration.ObjectId == SystemObject || devices.Contains(registration.ObjectId)) continue;
            CheckRemoval(api.Remove(registration.ObjectId, registration.Address, Listener, token), registration);
            registrations.RemoveAt(i);
        }
        foreach (var device in devices)
        {
            if (stop.IsCancellationRequested) return;
            // If Name registration reports the device gone, Alive is skipped for it.
            if (!registrations.Exists(item => item.ObjectId == device && item.Address.Selector == Name)
                && !Register(api, registrations, token, device, Name))
                continue;
            if (!registrations.Exists(item => item.ObjectId == device && item.Address.Selector == Alive))
                Register(api, registrations, token, device, Alive);
        }
    }

    /// <summary>
    /// Returns false only when a device object has vanished; any other non-zero status throws.
    /// Capacity is reserved before the native add so that recording a successful listener cannot
    /// fail on list growth and leave it unremovable.
    /// </summary>
    private static bool Register(
        IHalApi api,
        List<Registration> registrations,
        nint token,
        uint objectId,
        uint selector)
    {
        var registration = new Registration(objectId, new PropertyAddress(selector));
        registrations.EnsureCapacity(registrations.Count + 1);
        var status = api.Add(objectId, registration.Address, Listener, token);
        if (status == BadObject && objectId != SystemObject) return false;
        Check(status, $"AudioObjectAddPropertyListener object={objectId} selector=0x{selector:X8}");
        registrations.Add(registration);
        return true;
    }

    /// <summary>
    /// Retries until every registration is removed, with no attempt limit; delays run 50, 100, 200,
    /// 400, 800, then 1000 ms. A failure is logged only when its message differs from the previous
    /// one.
    /// </summary>
    private static void RemoveAll(IHalApi api, List<Registration> registrations, nint token)
    {
        var delay = 50;
        Exception? lastFailure = null;
        while (registrations.Count != 0)
        {
            for (var i = registrations.Count - 1; i >= 0; i--)
            {
                var registration = registrations[i];
                try
                {
                    CheckRemoval(api.Remove(registration.ObjectId, registration.Address, Listener, token), registration);
                    registrations.RemoveAt(i);
                }
                catch (Exception exception)
                {
                    if (lastFailure?.Message != exception.Message)
                        DiagnosticsLogger.Error(nameof(CoreAudioDeviceWatcher), exception);
                    lastFailure = exception;
                }
            }
            if (registrations.Count == 0) break;
            Thread.Sleep(delay);
            delay = Math.Min(delay * 2, 1000);
        }
    }

    /// <summary>
    /// A vanished device counts as removed; on the system object BadObject still throws.
    /// </summary>
    private static void CheckRemoval(int status, Registration registration)
    {
        if (status == BadObject && registration.ObjectId != SystemObject) return;
        Check(
            status,
            $"AudioObjectRemovePropertyListener object={registration.ObjectId} " +
            $"selector=0x{registration.Address.Selector:X8}");
    }

    private static void Check(int status, string operation)
    {
        // Any non-zero OSStatus throws, showing the code in decimal and hex.
        if (status != 0) throw new InvalidOperationException($"{operation} failed with OSStatus {status} (0x{status:X8}).");
    }

    [LibraryImport(Library, EntryPoint = "AudioObjectAddPropertyListener")]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial int AddPropertyListener(
        uint objectId,
        in PropertyAddress address,
        nint listener,
        nint token);

    [LibraryImport(Library, EntryPoint = "AudioObjectRemovePropertyListener")]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial int RemovePropertyListener(
        uint objectId,
        in PropertyAddress address,
        nint listener,
        nint token);

    /// <summary>
    /// GetDevices calls this size query, then GetPropertyData, to read the device list in two
    /// steps.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "AudioObjectGetPropertyDataSize")]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial int GetPropertyDataSize(
        uint objectId,
        in PropertyAddress address,
        uint qualifierSize,
        nint qualifier,
        out uint size);

    [LibraryImport(Library, EntryPoint = "AudioObjectGetPropertyData")]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe partial int GetPropertyData(
        uint objectId,
        in PropertyAddress address,
        uint qualifierSize,
        nint qualifier,
        ref uint size,
        uint* data);

    /// <summary>
    /// The object and address pair that identifies one listener for removal.
    /// </summary>
    private readonly record struct Registration(uint ObjectId, PropertyAddress Address);

    /// <summary>
    /// _active counts Publish calls in progress; CloseAndDrain sets _closed and waits for zero, and
    /// Publish returns at once after closing. Only the first failure is kept.
    /// </summary>
    private sealed class CallbackState(Action changed) : IDisposable
    {
        private readonly Action _changed = changed;
        private Exception? _failure;
        private bool _closed;
        private int _active;
        private readonly object _gate = new();
        internal AutoResetEvent Wake { get; } = new(false);

        internal void Publish(bool wakeWorker)
        {
            lock (_gate)
            {
                if (_closed) return;
                // Incremented under the lock, so once CloseAndDrain has seen _closed, no new
                // Publish can start.
                _active++;
            }
            try
            {
                // Wake is set before the action so the worker resynchronizes even if the action is
                // slow or throws.
                if (wakeWorker) Wake.Set();
                _changed();
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
            finally
            {
                lock (_gate)
                {
                    _active--;
                    // Wakes CloseAndDrain once the last in-flight Publish has finished.
                    if (_active == 0) Monitor.PulseAll(_gate);
                }
            }
        }

        internal void Fail(Exception failure)
        {
            lock (_gate)
            {
                Interlocked.CompareExchange(ref _failure, failure, null);
                // No wake after closing, since Wake may already be disposed.
                if (!_closed) Wake.Set();
            }
        }

        internal void ThrowIfFailed()
        {
            var failure = Volatile.Read(ref _failure);
            // Rethrows while keeping the original stack trace.
            if (failure is not null) ExceptionDispatchInfo.Throw(failure);
        }

        internal void CloseAndDrain()
        {
            lock (_gate)
            {
                _closed = true;
                while (_active != 0) Monitor.Wait(_gate);
            }
        }

        public void Dispose() => Wake.Dispose();
    }

    private sealed class NativeApi : IHalApi
    {
        public int Add(uint objectId, PropertyAddress address, nint listener, nint token) =>
            AddPropertyListener(objectId, address, listener, token);
        public int Remove(uint objectId, PropertyAddress address, nint listener, nint token) =>
            RemovePropertyListener(objectId, address, listener, token);
        /// <summary>
        /// Up to three attempts of size query then read; a size change between them retries.
        /// Example: a 12-byte size gives three ids; if the read returns 8 bytes, only the first two
        /// are returned.
        /// </summary>
        public unsafe uint[] GetDevices()
        {
            var address = new PropertyAddress(Devices);
            for (var attempt = 0; attempt < 3; attempt++)
            {
                Check(GetPropertyDataSize(SystemObject, address, 0, 0, out var bytes), "AudioObjectGetPropertyDataSize devices");
                if (bytes % sizeof(uint) is not 0 || bytes > int.MaxValue)
                    throw new InvalidDataException("CoreAudio returned an invalid device-list byte count.");
                if (bytes is 0) return [];
                var values = new uint[bytes / sizeof(uint)];
                var available = bytes;
                fixed (uint* data = values)
                {
                    var status = GetPropertyData(
                        SystemObject,
                        address,
                        0,
                        0,
                        ref available,
                        data);
                    // Continue leaves the fixed block and starts another attempt.
                    if (status == BadPropertySize) continue; // The device list changed between APIs.
                    Check(status, "AudioObjectGetPropertyData devices");
                }
                if (available % sizeof(uint) is not 0 || available > bytes)
                    throw new InvalidDataException("CoreAudio returned an invalid device-list result size.");
                return available == bytes ? values : values[..(int)(available / sizeof(uint))];
            }
            throw new InvalidOperationException("CoreAudio device topology changed during three consecutive catalog reads.");
        }
    }
}
