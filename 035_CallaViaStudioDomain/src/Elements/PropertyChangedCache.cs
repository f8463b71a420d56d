/*
 * Shares one empty-name PropertyChangedEventArgs, the usual signal that every property changed.
 */
using System.ComponentModel;

namespace CallaVia.Studio.Domain.Elements;

public static class PropertyChangedCache
{
    public static readonly PropertyChangedEventArgs Empty = new(string.Empty);
}
