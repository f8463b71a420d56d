/*
 * Holds up to ten touch positions by value in ten fixed fields, with no array behind them. The
 * constructor clamps the requested count and copies each x/y pair below it, and the indexer
 * rejects indices at or past Count before picking the matching field.
 */
namespace CallaVia.Studio.Engine.Projection;

/// <summary>
/// Fixed-capacity multitouch samples for projection.
/// </summary>
internal readonly struct ProjectionTouchContacts
{
    /// <summary>
    /// Maximum supported touch contacts.
    /// </summary>
    public const int MaximumCount = 10;

    internal ProjectionTouchContacts(int count, ReadOnlySpan<float> x, ReadOnlySpan<float> y)
    {
        // A negative count becomes 0 and 15 becomes 10; x and y must each hold at least Count
        // values, or indexing the spans throws.
        Count = Math.Clamp(count, 0, MaximumCount);
        // Slots at or past Count are left as default contacts and are never returned by the
        // indexer.
        _c0 = Read(0, Count, x, y);
        _c1 = Read(1, Count, x, y);
        _c2 = Read(2, Count, x, y);
        _c3 = Read(3, Count, x, y);
        _c4 = Read(4, Count, x, y);
        _c5 = Read(5, Count, x, y);
        _c6 = Read(6, Count, x, y);
        _c7 = Read(7, Count, x, y);
        _c8 = Read(8, Count, x, y);
        _c9 = Read(9, Count, x, y);
    }

    /// <summary>
    /// Number of valid touch contacts.
    /// </summary>
    public int Count { get; }

    /// <summary>
    /// Gets one valid touch contact.
    /// </summary>
    /// <param name="index">Contact index.</param>
    public ProjectionTouchContact this[int index]
    {
        get
        {
            // The unsigned cast also rejects negatives: -1 becomes a huge value that is at least
            // Count.
            if ((uint)index >= (uint)Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            // The discard arm can only be reached for index 9, since the check above limits index
            // to below Count, which is at most 10.
            return index switch
            {
                0 => _c0,
                1 => _c1,
                2 => _c2,
                3 => _c3,
                4 => _c4,
                5 => _c5,
                6 => _c6,
                7 => _c7,
                8 => _c8,
                _ => _c9,
            };
        }
    }

    private static ProjectionTouchContact Read(
        int index,
        int count,
        ReadOnlySpan<float> x,
        ReadOnlySpan<float> y)
    {
        return index < count ? new(x[index], y[index]) : default;
    }

    private readonly ProjectionTouchContact _c0;
    private readonly ProjectionTouchContact _c1;
    private readonly ProjectionTouchContact _c2;
    private readonly ProjectionTouchContact _c3;
    private readonly ProjectionTouchContact _c4;
    private readonly ProjectionTouchContact _c5;
    private readonly ProjectionTouchContact _c6;
    private readonly ProjectionTouchContact _c7;
    private readonly ProjectionTouchContact _c8;
    private readonly ProjectionTouchContact _c9;
}
