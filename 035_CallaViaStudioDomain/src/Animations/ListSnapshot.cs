using System.Collections.ObjectModel;

namespace CallaVia.Studio.Domain.Animations;

/// <summary>A read-only list over an array that no one else writes to.</summary>
internal sealed class ListSnapshot<T>(IList<T> items) : ReadOnlyCollection<T>(items);
