/*
 * Lets a caller install a per-thread callback that receives render frame allocation stage marks.
 * Registrations stack: each Install remembers the previous one and disposing restores it, so
 * nested installs unwind in reverse order on the same thread. Mark calls are removed at their call
 * sites in non-DEBUG builds.
 */
using System;
using System.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Diagnostics;

/// <summary>
/// Debug-only observer of render frame allocation stages.
///
/// <para>
/// The <see cref="Mark"/> call is stripped outside DEBUG. Registrations are
/// per-thread, must be disposed on their owning thread while current, and
/// restore the previous registration on dispose.
/// </para>
/// </summary>
internal static class RenderFrameAllocationObserver
{
    /// <summary>
    /// ThreadStatic, so each thread sees only its own callback and registration, and marks made on
    /// other threads never reach it.
    /// </summary>
    [ThreadStatic]
    private static Action<RenderFrameAllocationStage>? _callback;

    [ThreadStatic]
    private static Registration? _registration;

    internal static bool IsInstrumentationAvailable => false;

    [Conditional("DEBUG")]
    internal static void Mark(RenderFrameAllocationStage stage)
    {
        _callback?.Invoke(stage);
    }

    internal static Registration Install(
        Action<RenderFrameAllocationStage> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        var previous = _registration;
        var registration = new Registration(callback, previous);
        _registration = registration;
        _callback = callback;
        return registration;
    }

    internal sealed class Registration : IDisposable
    {
        private readonly Action<RenderFrameAllocationStage> _callback;
        private readonly Registration? _previous;
        /// <summary>
        /// Captured at construction, which runs on the installing thread.
        /// </summary>
        private readonly int _ownerThread = Environment.CurrentManagedThreadId;
        private bool _disposed;

        internal Registration(
            Action<RenderFrameAllocationStage> callback,
            Registration? previous)
        {
            _callback = callback;
            _previous = previous;
        }

        internal void RequireCurrent()
        {
            // Fails if this registration is already disposed, used from another thread, or
            // replaced by a later Install on this thread.
            if (_disposed
                || Environment.CurrentManagedThreadId != _ownerThread
                || !ReferenceEquals(_registration, this)
                || !ReferenceEquals(RenderFrameAllocationObserver._callback, _callback))
            {
                throw new InvalidOperationException(
                    "The renderer observer must retain its exact current-thread registration.");
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            RequireCurrent();
            _registration = _previous;
            RenderFrameAllocationObserver._callback = _previous?._callback;
            // Set only after the checks pass, so an out-of-order Dispose throws and leaves this
            // registration undisposed.
            _disposed = true;
        }
    }
}
