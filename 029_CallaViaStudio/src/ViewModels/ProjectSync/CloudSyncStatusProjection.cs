/*
 * Defines the immutable shapes the sync status UI binds to: capability flags, a formatted revision
 * entry, a two-slot conflict, and the status projection that holds them. Constructors validate
 * their inputs and fill display defaults, such as a dash for a blank device or actor. Because of
 * these defaults, bound views get display text for blank labels. Conflict labels come from the
 * revision entries, and the status projection requires a conflict object whenever its state is
 * Conflict.
 */
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels.ProjectSync;

public sealed class CloudSyncCapabilities(
    bool canSyncNow = false,
    bool canApply = false,
    bool canLink = false,
    bool canUnlink = false,
    bool canOpenOther = false,
    bool canResolveConflict = false)
{
    /// <summary>
    /// Shared all-false instance, used for states that offer no action.
    /// </summary>
    public static CloudSyncCapabilities None { get; } = new();

    public bool CanSyncNow { get; } = canSyncNow;
    public bool CanApply { get; } = canApply;
    public bool CanLink { get; } = canLink;
    public bool CanUnlink { get; } = canUnlink;
    public bool CanOpenOther { get; } = canOpenOther;
    public bool CanResolveConflict { get; } = canResolveConflict;
}

public sealed class CloudSyncRevisionViewModel
{
    public CloudSyncRevisionViewModel(
        string source,
        string device,
        string actor,
        DateTimeOffset serverTime,
        long sizeBytes,
        string revision,
        CloudSyncRevisionOrigin origin = CloudSyncRevisionOrigin.Cloud,
        bool isHead = false)
    {
        // Source and revision must be non-blank and size must be non-negative; a blank device or
        // actor is shown as a dash instead of failing.
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(revision);
        ArgumentOutOfRangeException.ThrowIfNegative(sizeBytes);

        Source = source;
        Device = string.IsNullOrWhiteSpace(device) ? "—" : device;
        Actor = string.IsNullOrWhiteSpace(actor) ? "—" : actor;
        ServerTime = serverTime;
        SizeBytes = sizeBytes;
        Revision = revision;
        Origin = origin;
        IsHead = isHead;
    }

    public string Source { get; }
    public CloudSyncRevisionOrigin Origin { get; }
    public bool IsHead { get; }
    /// <summary>
    /// Looked up through the localization manager on each read; Cloud and any unlisted origin both
    /// use the cloud-version text.
    /// </summary>
    public string OriginLabel => Origin switch
    {
        CloudSyncRevisionOrigin.ThisDevice => LocalizationManager.Instance.Get("ProjectSync_Conflict_ThisDevice"),
        CloudSyncRevisionOrigin.OtherCopy => LocalizationManager.Instance.Get("ProjectSync_Conflict_OtherCopy"),
        _ => LocalizationManager.Instance.Get("ProjectSync_Conflict_CloudVersion")
    };
    public string Device { get; }
    public string Actor { get; }
    public DateTimeOffset ServerTime { get; }
    /// <summary>
    /// DateTimeOffset.MinValue shows a dash; any other time is converted to local time and
    /// formatted with the current culture's general short date and time pattern.
    /// </summary>
    public string ServerTimeText => ServerTime == DateTimeOffset.MinValue
        ? "—"
        : ServerTime.ToLocalTime().ToString("g");
    public long SizeBytes { get; }
    public string SizeText => FormatSize(SizeBytes);
    public string Revision { get; }

    /// <summary>
    /// Picks the largest binary unit the size reaches and formats it with one decimal. For example,
    /// 1536 bytes gives 1.5 KiB, 1048576 gives 1.0 MiB, and 1023 stays 1023 B.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1024L * 1024L * 1024L => $"{bytes / (1024.0 * 1024.0 * 1024.0):F1} GiB",
        >= 1024L * 1024L => $"{bytes / (1024.0 * 1024.0):F1} MiB",
        >= 1024L => $"{bytes / 1024.0:F1} KiB",
        _ => $"{bytes} B"
    };
}

public sealed class CloudSyncConflictProjection
{
    public CloudSyncConflictProjection(
        string conflictKey,
        CloudSyncRevisionViewModel authoritativeHead,
        CloudSyncRevisionViewModel slotOne,
        CloudSyncRevisionViewModel slotTwo)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conflictKey);
        ConflictKey = conflictKey;
        AuthoritativeHead = authoritativeHead ?? throw new ArgumentNullException(nameof(authoritativeHead));
        SlotOne = slotOne ?? throw new ArgumentNullException(nameof(slotOne));
        SlotTwo = slotTwo ?? throw new ArgumentNullException(nameof(slotTwo));
    }

    public string ConflictKey { get; }
    public CloudSyncRevisionViewModel AuthoritativeHead { get; }
    public CloudSyncRevisionViewModel SlotOne { get; }
    public CloudSyncRevisionViewModel SlotTwo { get; }
    /// <summary>
    /// Uses the first slot marked as head, then the second, and falls back to the authoritative
    /// head's label when neither slot is marked.
    /// </summary>
    public string HeadOriginLabel => SlotOne.IsHead
        ? SlotOne.OriginLabel
        : SlotTwo.IsHead ? SlotTwo.OriginLabel : AuthoritativeHead.OriginLabel;
}

public sealed class CloudSyncStatusProjection
{
    public CloudSyncStatusProjection(
        CloudSyncVisualState state,
        long bindingEpoch,
        long sequence,
        CloudSyncCapabilities capabilities,
        CloudSyncRevisionViewModel? authoritativeHead = null,
        CloudSyncConflictProjection? conflict = null,
        string? problemText = null,
        bool? shouldWarnOnClose = null,
        long? accessVersion = null,
        string? problemCode = null,
        bool isReadOnly = false,
        bool showRevertAffordance = false)
    {
        // Epoch and sequence must be non-negative, and a Conflict state without a conflict object
        // throws.
        ArgumentOutOfRangeException.ThrowIfNegative(bindingEpoch);
        ArgumentOutOfRangeException.ThrowIfNegative(sequence);
        if (state == CloudSyncVisualState.Conflict && conflict is null)
        {
            throw new ArgumentException(
                "Conflict state requires exactly two origin-owned slots.",
                nameof(conflict));
        }

        State = state;
        BindingEpoch = bindingEpoch;
        Sequence = sequence;
        Capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        AuthoritativeHead = authoritativeHead;
        Conflict = conflict;
        ProblemText = problemText;
        AccessVersion = accessVersion;
        ProblemCode = problemCode;
        IsReadOnly = isReadOnly;
        ShowRevertAffordance = showRevertAffordance;
        // When no close warning is given, it defaults to true only for the Conflict state.
        ShouldWarnOnClose = shouldWarnOnClose ?? state == CloudSyncVisualState.Conflict;
    }

    public CloudSyncVisualState State { get; }
    public long BindingEpoch { get; }
    public long Sequence { get; }
    public CloudSyncCapabilities Capabilities { get; }
    public CloudSyncRevisionViewModel? AuthoritativeHead { get; }
    public CloudSyncConflictProjection? Conflict { get; }
    public string? ProblemText { get; }
    public string? ProblemCode { get; }
    public bool IsReadOnly { get; }
    public bool ShowRevertAffordance { get; }
    public long? AccessVersion { get; }
    public bool ShouldWarnOnClose { get; }

    /// <summary>
    /// Starting state: unlinked at epoch 0 and sequence 0, with no capabilities.
    /// </summary>
    public static CloudSyncStatusProjection ProductionDefault { get; } = new(
        CloudSyncVisualState.Unlinked,
        bindingEpoch: 0,
        sequence: 0,
        CloudSyncCapabilities.None);
}
