namespace CallaVia.Studio.Services.StreamDeck;

/// <summary>
/// What one key does: an action id with its optional argument, or a page it opens.
/// </summary>
public sealed class StreamDeckKeyBinding
{
    public string Label { get; set; } = string.Empty;
    public string ActionId { get; set; } = StreamDeckActionIds.None;
    public string? Argument { get; set; }
    public string? TargetPageId { get; set; }

    public StreamDeckKeyBinding Clone() => new() { Label = Label, ActionId = ActionId, Argument = Argument, TargetPageId = TargetPageId };
}

/// <summary>
/// One page of fifteen keys: ten contextual keys and the reserved transport row.
/// </summary>
public sealed class StreamDeckPageProfile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<StreamDeckKeyBinding> Keys { get; set; } = [];

    public StreamDeckPageProfile Clone() => new() { Id = Id, Name = Name, Keys = Keys?.Select(key => key?.Clone()!).ToList()! };
}

/// <summary>
/// A problem found by StreamDeckProfileValidator; PageId and KeyIndex locate it when it belongs to
/// a page or key.
/// </summary>
public sealed record StreamDeckProfileIssue(string Code, string Message, string? PageId = null, int? KeyIndex = null);

/// <summary>
/// The keypad layout. The migrations below bring profiles saved by older versions to the current
/// layout rules; settings and the file loader run them in the same order.
/// </summary>
public sealed class StreamDeckProfile
{
    internal const string BuiltInProfileId = "callavia.default.v21";
    private const string RetiredTeleprompterWindowToggle = "callavia.teleprompter.window.toggle";

    public int SchemaVersion { get; set; } = 2;
    public int DeviceKeyCount { get; set; } = 15;
    public string ProfileId { get; set; } = BuiltInProfileId;
    public string Name { get; set; } = "CallaVia";
    public List<StreamDeckPageProfile> Pages { get; set; } = [];

    public StreamDeckProfile Clone() => new()
    {
        SchemaVersion = SchemaVersion,
        DeviceKeyCount = DeviceKeyCount,
        ProfileId = ProfileId,
        Name = Name,
        Pages = Pages?.Select(page => page?.Clone()!).ToList()!
    };

    /// <summary>
    /// The teleprompter window toggle was retired; its keys now toggle the projection.
    /// </summary>
    internal void MigrateRetiredTeleprompterAction()
    {
        foreach (var key in AllKeys())
            if (key.ActionId == RetiredTeleprompterWindowToggle)
                key.ActionId = StreamDeckActionIds.ToggleTeleprompterProjection;
    }

    /// <summary>
    /// A profile without any projection toggle gets one on the scene page, in its first free slot.
    /// </summary>
    internal void EnsureProjectionTeleprompterToggle() =>
        EnsureOnScenePage([(StreamDeckActionIds.ToggleTeleprompterProjection, "СУФЛЁР")]);

    /// <summary>
    /// A profile without the TV power keys gets both on the scene page, in its free slots.
    /// </summary>
    internal void EnsureAndroidTvPowerActions() =>
        EnsureOnScenePage([(StreamDeckActionIds.AndroidTvPowerOn, "ВКЛЮЧИТЬ"), (StreamDeckActionIds.AndroidTvPowerOff, "ВЫКЛЮЧИТЬ")]);

    /// <summary>
    /// On every page but home, a Back key among the contextual keys moves to key 0; the keys before
    /// it shift one place right.
    /// </summary>
    internal void MoveBackButtonsFirst()
    {
        foreach (var page in Pages ?? [])
        {
            if (page?.Keys is not { Count: > 0 } keys || page.Id == "home") continue;
            int back = keys.FindIndex(0, Math.Min(10, keys.Count), key => key?.ActionId == StreamDeckActionIds.NavigateBack);
            if (back <= 0) continue;
            var key = keys[back];
            keys.RemoveAt(back);
            keys.Insert(0, key);
        }
    }

    /// <summary>
    /// An adjustment pair stacked in one column keeps the increasing key on the top row and the
    /// decreasing key below it.
    /// </summary>
    internal void NormalizeAdjustmentPairs()
    {
        foreach (var page in Pages ?? [])
        {
            if (page?.Keys is not { Count: >= 10 } keys) continue;
            for (int top = 0; top < 5; top++)
            {
                if (keys[top] is not { } upper || keys[top + 5] is not { } lower
                    || !StreamDeckAdjustmentFeedback.TryGetAdjustmentGroup(upper, out var upperGroup, out var upperDirection)
                    || !StreamDeckAdjustmentFeedback.TryGetAdjustmentGroup(lower, out var lowerGroup, out var lowerDirection)
                    || upperGroup != lowerGroup || upperDirection >= 0 || lowerDirection <= 0) continue;
                (keys[top], keys[top + 5]) = (lower, upper);
            }
        }
    }

    private IEnumerable<StreamDeckKeyBinding> AllKeys() =>
        (Pages ?? []).Where(page => page?.Keys is not null).SelectMany(page => page.Keys).Where(key => key is not null);

    private void EnsureOnScenePage(IReadOnlyList<(string ActionId, string Label)> actions)
    {
        if (Pages?.FirstOrDefault(page => page?.Id == "scene") is not { Keys: { } keys }) return;
        foreach (var (actionId, label) in actions)
        {
            if (AllKeys().Any(key => key.ActionId == actionId)) continue;
            int free = keys.FindIndex(0, Math.Min(10, keys.Count), key => key is null || key.ActionId == StreamDeckActionIds.None);
            if (free < 0) return;
            keys[free] = new StreamDeckKeyBinding { Label = label, ActionId = actionId };
        }
    }
}
