using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// Keeps a removed filter alive long enough for concurrent mixer and editor
/// readers to enter. Once retired, new readers are refused; the last reader
/// disposes the filter.
/// </summary>
public static class AudioFilterLifetime
{
	// Filter instances are shared across clones of the exact same channel
	// generation, so per-clone bookkeeping cannot observe which peer is using a
	// filter. Key the lifetime state to the immutable filter object: dictionary
	// order changes, duplicate types, and mixed generations all collapse to one
	// state machine.
	static readonly ConditionalWeakTable<IAudioFilter, Entry> Entries = new();

	/// <summary>
	/// The default Lease has no entry, so disposing it is a no-op. Each successful TryEnter must be
	/// matched by exactly one Dispose.
	/// </summary>
	internal readonly struct Lease : IDisposable
	{
		readonly Entry? _entry;

		internal Lease(Entry entry) => _entry = entry;

		public void Dispose() => _entry?.Exit();
	}

	internal sealed class Entry
	{
		readonly IAudioFilter _filter;
		/// <summary>
		/// Disposal needs all three: retired, zero readers and zero holders. DisposeOnce guards
		/// against concurrent callers that all observe that state.
		/// </summary>
		int _activeReaders;
		int _holders;
		int _retired;
		int _disposed;

		internal Entry(IAudioFilter filter) => _filter = filter;

		/// <summary>
		/// When allowRetiredHeld is set, a reader may still enter a retired filter as long as a
		/// hold is outstanding.
		/// </summary>
		internal bool TryEnter(bool allowRetiredHeld)
		{
			if (Volatile.Read(in _retired) != 0 && !allowRetiredHeld)
				return false;
			// The increment comes before the second retired check, so a concurrent Retire either
			// sees this reader or is seen here.
			Interlocked.Increment(ref _activeReaders);
			if (Volatile.Read(in _retired) == 0 || (allowRetiredHeld && Volatile.Read(in _holders) > 0))
				return true;
			// Retirement may race with entry. Roll back through Exit so that, if
			// the retirer already saw this reader, the filter is still disposed
			// once the last reader and holder are gone.
			Exit();
			return false;
		}

		internal void Exit()
		{
			int readers = Interlocked.Decrement(ref _activeReaders);
			// A negative count means a lease was disposed twice; the exception surfaces that
			// misuse instead of letting a later dispose fire early.
			if (readers < 0)
				throw new InvalidOperationException("Audio filter processing lease was released more than once.");
			if (readers == 0)
				DisposeIfUnused();
		}

		internal void Hold() => Interlocked.Increment(ref _holders);

		internal void Release()
		{
			int holders = Interlocked.Decrement(ref _holders);
			if (holders < 0)
				throw new InvalidOperationException("Audio filter hold was released more than once.");
			if (holders == 0)
				DisposeIfUnused();
		}

		internal void Retire()
		{
			// Only the first Retire has any effect; repeats are ignored.
			if (Interlocked.Exchange(ref _retired, 1) != 0)
				return;
			DisposeIfUnused();
		}

		void DisposeIfUnused()
		{
			if (Volatile.Read(in _retired) != 0
				&& Volatile.Read(in _activeReaders) == 0
				&& Volatile.Read(in _holders) == 0)
				DisposeOnce();
		}

		void DisposeOnce()
		{
			if (Interlocked.Exchange(ref _disposed, 1) != 0)
				return;
			try
			{
				// Dispose failures are logged rather than thrown, because this can run on
				// whichever reader or holder thread exits last.
				_filter.Dispose();
			}
			catch (Exception ex)
			{
				Trace.TraceError($"Audio filter '{_filter.Kind}' retirement failed: {ex}");
			}
		}
	}

	internal static bool TryEnter(IAudioFilter filter, out Lease lease)
	{
		// GetValue creates an entry on first sight, so a filter never tracked before can still be
		// entered.
		var entry = Entries.GetValue(filter, item => new Entry(item));
		if (!entry.TryEnter(false))
		{
			lease = default;
			return false;
		}
		lease = new Lease(entry);
		return true;
	}

	internal static bool TryEnterHeld(IAudioFilter filter, out Lease lease)
	{
		var entry = Entries.GetValue(filter, item => new Entry(item));
		if (!entry.TryEnter(true))
		{
			lease = default;
			return false;
		}
		lease = new Lease(entry);
		return true;
	}

	internal static void Track(IAudioFilter filter) => Entries.GetValue(filter, item => new Entry(item));

	internal static void Hold(IAudioFilter filter) => Entries.GetValue(filter, item => new Entry(item)).Hold();

	internal static void Release(IAudioFilter filter) => Entries.GetValue(filter, item => new Entry(item)).Release();

	public static void Retire(IAudioFilter filter) => Entries.GetValue(filter, item => new Entry(item)).Retire();
}
