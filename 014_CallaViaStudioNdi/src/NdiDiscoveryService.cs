/*
 * Keeps a list of NDI sources on the network up to date by polling a native finder on a background
 * thread. Start creates the finder and the thread under _gate, and only when the runtime is
 * available and not already running. The loop waits for changes, reads the current source array,
 * and turns the names into a new list. It publishes that list and raises SourcesChanged only when
 * the list differs. Dispose clears _running, waits for the thread, then destroys the finder under
 * the same lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NewTek;
using static NewTek.NDIlib;

namespace CallaVia.Studio.Ndi;

/// <summary>
/// Discovery-сервис NDI-источников в локальной сети.
/// Имеет собственный polling-поток через <c>NDIlib.find_wait_for_sources</c>
/// (платформенный <see cref="INdiReceiverBackend"/> тут не вмешивается — раз уж receiver
/// abstracted, discovery поддерживается параллельно как отдельный инструмент).
///
/// Когда runtime недоступен, discovery не стартует, а Sources остаётся пустым.
/// </summary>
public sealed class NdiDiscoveryService : INdiDiscoveryService, IDisposable
{
    public event Action? SourcesChanged;

    public IReadOnlyList<NdiSourceInfo> Sources => _sources;

    private readonly INdiRuntime _runtime;
    private readonly Action<string>? _log;
    private readonly Lock _gate = new();

    private IntPtr _findInstance;
    private Thread? _thread;
    private volatile bool _running;
    /// <summary>
    /// The whole list is replaced rather than changed, so Sources readers get a consistent
    /// snapshot. It starts empty, never null.
    /// </summary>
    private volatile IReadOnlyList<NdiSourceInfo> _sources = Array.Empty<NdiSourceInfo>();

    public NdiDiscoveryService(INdiRuntime runtime, Action<string>? log = null)
    {
        _runtime = runtime;
        _log = log;
    }

    public void Start()
    {
        if (!_runtime.IsAvailable)
        {
            _log?.Invoke("NDI discovery пропущен: runtime недоступен (" + _runtime.UnavailableReason + ").");
            return;
        }

        lock (_gate)
        {
            // A second Start while running does nothing.
            if (_running) return;

            var settings = new find_create_t { show_local_sources = true, p_groups = IntPtr.Zero, p_extra_ips = IntPtr.Zero };
            _findInstance = NDIlib.find_create_v2(ref settings);
            // On failure _running stays false and no thread starts, so Start can be called again.
            if (_findInstance == IntPtr.Zero)
            {
                _log?.Invoke("NDI discovery: find_create_v2 вернул null.");
                return;
            }

            _running = true;
            _thread = new Thread(DiscoveryLoop) { IsBackground = true, Name = "NDI-Discovery" };
            _thread.Start();
        }
    }

    private void DiscoveryLoop()
    {
        while (_running)
        {
            try
            {
                // Blocks up to 1000 ms; the sources are read after every wait whether or not
                // anything changed.
                NDIlib.find_wait_for_sources(_findInstance, 1000);
                // Dispose may clear the flag during the wait.
                if (!_running) break;

                // count holds the byte size of one source_t and serves as the array stride.
                var count = System.Runtime.InteropServices.Marshal.SizeOf<source_t>();
                uint srcCount = 0;
                var ptr = NDIlib.find_get_current_sources(_findInstance, ref srcCount);
                if (ptr == IntPtr.Zero) continue;

                var list = new List<NdiSourceInfo>((int)srcCount);
                for (uint i = 0; i < srcCount; i++)
                {
                    // Element i begins i strides past ptr; with a 16-byte stride, element 2 begins
                    // at ptr + 32.
                    var src = System.Runtime.InteropServices.Marshal
                        .PtrToStructure<source_t>(ptr + (nint)i * count);
                    // Entries with no name or an empty name are left out.
                    if (src.p_ndi_name == IntPtr.Zero) continue;
                    var name = NewTek.NDI.UTF.Utf8ToString(src.p_ndi_name, null);
                    if (string.IsNullOrEmpty(name)) continue;
                    list.Add(new NdiSourceInfo(name));
                }

                // Lists are compared in order, so the same sources in a new order count as a
                // change.
                if (!SameAsCurrent(list))
                {
                    _sources = list;
                    // Handlers run on the discovery thread.
                    SourcesChanged?.Invoke();
                }
            }
            catch (Exception ex)
            {
                _log?.Invoke($"NDI discovery: исключение {ex.GetType().Name}: {ex.Message}");
                // The pause keeps a repeating failure from spinning the loop.
                Thread.Sleep(500);
            }
        }
    }

    private bool SameAsCurrent(List<NdiSourceInfo> list)
    {
        var current = _sources;
        if (current.Count != list.Count) return false;
        for (var i = 0; i < list.Count; i++)
            if (!current[i].Equals(list[i])) return false;
        return true;
    }

    public void Dispose()
    {
        _running = false;
        // A thread that never started counts as joined.
        if (!(_thread?.Join(2000) ?? true))
            _log?.Invoke("NDI discovery поток не вышел за 2с при Dispose.");
        lock (_gate)
        {
            if (_findInstance != IntPtr.Zero)
            {
                NDIlib.find_destroy(_findInstance);
                _findInstance = IntPtr.Zero;
            }
        }
    }
}
