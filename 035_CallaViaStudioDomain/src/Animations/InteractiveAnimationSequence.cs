/*
 * Records that carry a built interactive sequence, with its entry schedules both in order and
 * grouped by a string key, plus a diagnostic that pairs an entry Id with a code.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace CallaVia.Studio.Domain.Animations;

public sealed record InteractiveAnimationSequence(
    string Id, string SourceElementId, AnimationRestartMode Restart,
    ImmutableArray<EntrySchedule> Entries,
    FrozenDictionary<string, ImmutableArray<EntrySchedule>> ByElement, TimeSpan Duration);
public sealed record AnimationScheduleDiagnostic(string EntryId, string Code);
