namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Paired peak registers between one audio clock and its display consumers.
///
/// Peaks are monotone within a window, so a plain max is the window peak. Raising with
/// compare-exchange makes a burst that lands between two reads survive into one of them instead
/// of being lost to an overwrite. The compare-exchange loop is the one shape that must not be
/// replaced by a compound assignment: <c>x = Max(x, v)</c> loses a concurrent write.
/// </summary>
internal sealed class ProgramLevelPublication
{
    /// <summary>
    /// Guards registration only; Publish reads the array without this lock, so every change builds
    /// a new array instead of editing the live one.
    /// </summary>
    private readonly Lock _registration = new();
    private Reader[] _readers = [];

    internal Reader CreateReader()
    {
        var reader = new Reader();
        lock (_registration)
        {
            var readers = _readers;
            var publication = new Reader[readers.Length + 1];
            readers.CopyTo(publication, 0);
            publication[^1] = reader;
            // Copy-on-write: a Publish already iterating the old array finishes on it, and a
            // reader added now is seen from the next Publish.
            Volatile.Write(ref _readers, publication);
        }

        return reader;
    }

    internal void Remove(Reader reader)
    {
        lock (_registration)
        {
            var readers = _readers;
            var index = Array.IndexOf(readers, reader);
            // Removing a reader that was never registered, or was already removed, does nothing.
            if (index < 0)
            {
                return;
            }

            var publication = new Reader[readers.Length - 1];
            Array.Copy(readers, 0, publication, 0, index);
            Array.Copy(readers, index + 1, publication, index, readers.Length - index - 1);
            Volatile.Write(ref _readers, publication);
        }
    }

    internal void Publish(float peakLeft, float peakRight)
    {
        // One snapshot for the whole loop, so registration never takes the audio clock's path
        // through the lock.
        var readers = Volatile.Read(in _readers);
        for (var i = 0; i < readers.Length; i++)
        {
            readers[i].Accumulate(peakLeft, peakRight);
        }
    }

    internal sealed class Reader
    {
        private int _leftBits;
        private int _rightBits;

        internal void Accumulate(float left, float right)
        {
            RaiseTo(ref _leftBits, left);
            RaiseTo(ref _rightBits, right);
        }

        /// <summary>
        /// The exchange to zero both reads and clears, so each burst is reported by exactly one
        /// Take; a window with no positive peak reads 0.
        /// </summary>
        public ProgramLevelReading Take() => new(
            BitConverter.Int32BitsToSingle(Interlocked.Exchange(ref _leftBits, 0)),
            BitConverter.Int32BitsToSingle(Interlocked.Exchange(ref _rightBits, 0)));

        private static void RaiseTo(ref int bits, float value)
        {
            // Zero, negative and NaN are skipped; the negated comparison is what rejects NaN,
            // which a plain value <= 0 test would let through.
            if (!(value > 0f))
            {
                return;
            }

            var observed = Volatile.Read(ref bits);
            // Positive floats order the same as their bit patterns, so a raise never lowers a
            // higher value another thread stored meanwhile.
            while (value > BitConverter.Int32BitsToSingle(observed))
            {
                var witnessed = Interlocked.CompareExchange(
                    ref bits,
                    BitConverter.SingleToInt32Bits(value),
                    observed);
                if (witnessed == observed)
                {
                    break;
                }

                // Lost the race: retry against the value that won, and stop once it is already at
                // least as high.
                observed = witnessed;
            }
        }
    }
}
