/*
 * Keeps the most recent FFmpeg log text within a fixed character limit and a fixed number of
 * chunks, stored as a ring of strings. Append trims oversized input and evicts the oldest chunks
 * to make room, counting every dropped character. GetSnapshot joins the kept chunks in order
 * behind a truncation notice and, by default, empties the buffer.
 */
using System.Globalization;
using System.Text;

namespace CallaVia.Studio.Shared;

internal sealed class BoundedFfmpegLogBuffer
{
    /// <summary>
    /// Ring of stored chunks: _start is the oldest slot, and _chunkCount slots follow it, wrapping
    /// at the end of the array.
    /// </summary>
    private readonly string[] _chunks;
    private readonly int _maximumCharacters;
    private int _start;
    private int _chunkCount;
    private int _characterCount;
    private long _omittedCharacterCount;

    internal BoundedFfmpegLogBuffer(int maximumCharacters, int maximumChunks)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumCharacters);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumChunks);
        _maximumCharacters = maximumCharacters;
        _chunks = new string[maximumChunks];
    }

    internal int CharacterCount => _characterCount;

    internal int ChunkCount => _chunkCount;

    internal long OmittedCharacterCount => _omittedCharacterCount;

    internal void Append(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Length == 0)
            return;

        // Only the last _maximumCharacters of one value can be kept. With a limit of 4, a 10-char
        // value drops and counts its first 6 chars.
        int retainedStart = Math.Max(0, value.Length - _maximumCharacters);
        // If the cut falls inside a surrogate pair, one more char is dropped so the kept text does
        // not start with a lone low surrogate.
        if (retainedStart > 0 &&
	    char.IsLowSurrogate(value[retainedStart]) &&
	    char.IsHighSurrogate(value[retainedStart - 1]))
        {
            ++retainedStart;
        }
        AddOmittedCharacters(retainedStart);
        int retainedCharacters = value.Length - retainedStart;
        if (retainedCharacters == 0)
            return;

        // Evicts the oldest chunks while every slot is used or the new text won't fit. With a
        // limit of 10 holding 4+4 chars, a 3-char append evicts the first chunk, because 3 > 2. An
        // empty buffer always has room, since kept text never exceeds the limit.
        while (_chunkCount > 0 &&
	       (_chunkCount == _chunks.Length ||
	        retainedCharacters > _maximumCharacters - _characterCount))
        {
            string removed = _chunks[_start];
            // Clears the slot so the ring no longer references the evicted string.
            _chunks[_start] = null!;
            _start = (_start + 1) % _chunks.Length;
            --_chunkCount;
            _characterCount -= removed.Length;
            AddOmittedCharacters(removed.Length);
        }

        _chunks[(_start + _chunkCount) % _chunks.Length] =
            retainedStart == 0 ? value : value[retainedStart..];
        ++_chunkCount;
        _characterCount += retainedCharacters;
    }

    internal string GetSnapshot(bool clear = true)
    {
        // The notice is added only after something was dropped, and the builder is sized for it
        // plus all stored text.
        string omittedNotice = _omittedCharacterCount == 0
            ? string.Empty
            : string.Create(
                CultureInfo.InvariantCulture,
                $"[FFmpeg stored log truncated: {_omittedCharacterCount} UTF-16 chars omitted]\n");
        StringBuilder builder = new(_characterCount + omittedNotice.Length);
        builder.Append(omittedNotice);
        for (int index = 0; index < _chunkCount; ++index)
            builder.Append(_chunks[(_start + index) % _chunks.Length]);
        string value = builder.ToString();
        if (clear)
            Clear();

        return value;
    }

    internal void Clear()
    {
        Array.Clear(_chunks);
        _start = 0;
        _chunkCount = 0;
        _characterCount = 0;
        _omittedCharacterCount = 0;
    }

    /// <summary>
    /// Saturates at long.MaxValue instead of wrapping.
    /// </summary>
    private void AddOmittedCharacters(int count)
        => _omittedCharacterCount += Math.Min(count, long.MaxValue - _omittedCharacterCount);

    [System.Diagnostics.Conditional("DEBUG_VERBOSE")]
    private static void WriteVerbose(string message) =>
        Console.WriteLine($"[FfmpegVerbose] {message}");
}
