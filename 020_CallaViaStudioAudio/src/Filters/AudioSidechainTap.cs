using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// Mono side-chain tap. The current writer publishes the per-frame peak of each
/// mixed source block into a ring of <see cref="CapacityFrames"/> frames. Readers
/// keep a monotonic position and copy what was written since, under a short lock.
/// "Stale" means no write arrived within <see cref="StaleAfterSeconds"/>.
/// </summary>
public sealed class AudioSidechainTap
{
	internal const int CapacityFrames = 8192;
	public const double StaleAfterSeconds = 0.1;
	/// <summary>
	/// The mask indexing requires CapacityFrames to be a power of two.
	/// </summary>
	const int Mask = CapacityFrames - 1;
	readonly float[] _ring = new float[CapacityFrames];
	readonly Lock _lock = new();
	long _writtenFrames;
	int _largestWriteFrames;
	long _lastWriteTimestamp;
	int _writer;
	volatile bool _sourceMuted;

	public bool SourceMuted
	{
		get => _sourceMuted;
		set
		{
			if (_sourceMuted == value)
				return;
			_sourceMuted = value;
		}
	}

	/// <summary>
	/// Total number of frames written to the tap.
	/// </summary>
	public long WrittenFrames
	{
		get { lock (_lock) return _writtenFrames; }
	}

	public int BeginWriter()
	{
		// Each BeginWriter call supersedes the previous writer. For example, after two calls only
		// token 2 can write.
		return Interlocked.Increment(ref _writer);
	}

	public void Write(int writer, ReadOnlySpan<float> interleaved, int channels)
	{
		// Only the writer returned by the latest BeginWriter may publish; a
		// superseded callback is ignored.
		if (channels <= 0 || writer != Volatile.Read(in _writer))
			return;
		int frames = interleaved.Length / channels;
		if (frames == 0)
			return;
		bool muted = _sourceMuted;
		// For a 10000-frame block, first is 1808, so only the last 8192 frames are stored.
		int first = Math.Max(0, frames - CapacityFrames);
		lock (_lock)
		{
			long next = _writtenFrames;
			// A block larger than the ring keeps only its newest CapacityFrames frames.
			for (int frame = first; frame < frames; frame++)
			{
				float peak = 0;
				// A muted source still advances the ring with zero peaks, so readers keep pace and
				// never see stale data.
				if (!muted)
				{
					long sampleBase = (long)frame * channels;
					for (int channel = 0; channel < channels; channel++)
					{
						float magnitude = MathF.Abs(interleaved[(int)(sampleBase + channel)]);
						if (magnitude > peak)
							peak = magnitude;
					}
				}
				_ring[(int)next & Mask] = peak;
				next++;
			}
			_writtenFrames = next;
			// Write sizes are capped at 4096 when recorded, which limits reader lag to at most
			// 8192 frames, the full ring.
			_largestWriteFrames = Math.Max(_largestWriteFrames, Math.Min(frames, 4096));
			_lastWriteTimestamp = Stopwatch.GetTimestamp();
		}
	}

	/// <summary>
	/// Copies the frames written since <paramref name="position"/> into
	/// <paramref name="destination"/> and advances the position.
	/// </summary>
	/// <remarks>
	/// A reader that falls more than twice the largest write behind is
	/// fast-forwarded to that distance from the newest frame.
	/// </remarks>
	public int Read(ref long position, Span<float> destination, out bool stale)
	{
		lock (_lock)
		{
			stale = _lastWriteTimestamp == 0 || Stopwatch.GetElapsedTime(_lastWriteTimestamp).TotalSeconds > StaleAfterSeconds;
			// An out-of-range position restarts at the newest frame.
			if (position < 0 || position > _writtenFrames)
				position = _writtenFrames;
			// With a largest write of 512, a reader stays at most 1024 frames behind; older frames
			// are skipped.
			long maximumFrames = 2L * Math.Max(_largestWriteFrames, 1);
			if (_writtenFrames - position > maximumFrames)
				position = _writtenFrames - maximumFrames;
			// A short destination returns a partial count, and the rest is left for the next call.
			int count = (int)Math.Min(_writtenFrames - position, destination.Length);
			for (int i = 0; i < count; i++)
				destination[i] = _ring[(int)(position + i) & Mask];
			position += count;
			return count;
		}
	}
}
