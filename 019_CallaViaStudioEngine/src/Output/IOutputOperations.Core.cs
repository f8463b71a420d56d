/*
 * Pairs two gain sets, Pre and Post, and derives a 64-bit mask of the indexes where either set has
 * a nonzero gain.
 */
namespace CallaVia.Studio.Engine.Output;

internal struct AudioBusSends
{
    internal AudioBusGains Pre;
    internal AudioBusGains Post;
    internal readonly ulong Mask
    {
        get
        {
            ulong mask = 0UL;
            for (int index = 0; index < 64; index++)
            {
                // Bit i is set when either gain at i is nonzero; for example, only Post[3] nonzero
                // gives a mask of 8.
                if (Pre[index] != 0 || Post[index] != 0) mask |= 1UL << index;
            }
            return mask;
        }
    }
}
