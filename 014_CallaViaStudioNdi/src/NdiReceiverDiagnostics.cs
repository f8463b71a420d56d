/*
 * Holds one immutable snapshot of counters and flags for an NDI receiver. A caller fills it
 * through the constructor or an object initializer, then reads it through the properties or
 * Deconstruct. Two snapshots are equal only when all 21 values match, and the hash mixes the same
 * 21 values, so equal snapshots hash alike. ToString prints every value by name in declaration
 * order, which makes a snapshot readable in a log line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace CallaVia.Studio.Ndi;

/// <summary>
/// As a readonly struct, its properties can only be set during construction or initialization, and
/// copies are independent values. default(NdiReceiverDiagnostics) gives false for both flags and
/// zero for every count. Implementing IEquatable lets generic collections compare snapshots without
/// boxing.
/// </summary>
internal readonly struct NdiReceiverDiagnostics : IEquatable<NdiReceiverDiagnostics>
{
    /// <summary>
    /// Most parameters are long and sit next to each other, so swapping two positional arguments
    /// still compiles and silently stores the values in the wrong properties; named arguments avoid
    /// this.
    /// </summary>
    public NdiReceiverDiagnostics(
        bool IsCreated,
        int ConnectionCount,
        long CaptureCalls,
        long NoFramePolls,
        long VideoFrames,
        long RejectedVideoFrames,
        long PublishedVideoFrames,
        long FreedVideoFrames,
        long AudioFrames,
        long FreedAudioFrames,
        long AudioOverruns,
        long MetadataFrames,
        long FreedMetadataFrames,
        long StatusChanges,
        long SourceChanges,
        long SdkErrors,
        long Exceptions,
        bool ReceiveThreadAlive,
        long TotalVideoFrames,
        long DroppedVideoFrames,
        int QueuedVideoFrames)
    {
        this.IsCreated = IsCreated;
        this.ConnectionCount = ConnectionCount;
        this.CaptureCalls = CaptureCalls;
        this.NoFramePolls = NoFramePolls;
        this.VideoFrames = VideoFrames;
        this.RejectedVideoFrames = RejectedVideoFrames;
        this.PublishedVideoFrames = PublishedVideoFrames;
        this.FreedVideoFrames = FreedVideoFrames;
        this.AudioFrames = AudioFrames;
        this.FreedAudioFrames = FreedAudioFrames;
        this.AudioOverruns = AudioOverruns;
        this.MetadataFrames = MetadataFrames;
        this.FreedMetadataFrames = FreedMetadataFrames;
        this.StatusChanges = StatusChanges;
        this.SourceChanges = SourceChanges;
        this.SdkErrors = SdkErrors;
        this.Exceptions = Exceptions;
        this.ReceiveThreadAlive = ReceiveThreadAlive;
        this.TotalVideoFrames = TotalVideoFrames;
        this.DroppedVideoFrames = DroppedVideoFrames;
        this.QueuedVideoFrames = QueuedVideoFrames;
    }

    /// <summary>
    /// Each property is init-only, so a changed copy can be made with a with expression and the
    /// original stays untouched.
    /// </summary>
    public bool IsCreated { get; init; }

    /// <summary>
    /// ConnectionCount and QueuedVideoFrames are int, while the other counts are long; keep the
    /// same types in the constructor, Equals, GetHashCode and Deconstruct when editing.
    /// </summary>
    public int ConnectionCount { get; init; }

    public long CaptureCalls { get; init; }

    public long NoFramePolls { get; init; }

    public long VideoFrames { get; init; }

    public long RejectedVideoFrames { get; init; }

    public long PublishedVideoFrames { get; init; }

    public long FreedVideoFrames { get; init; }

    public long AudioFrames { get; init; }

    public long FreedAudioFrames { get; init; }

    public long AudioOverruns { get; init; }

    public long MetadataFrames { get; init; }

    public long FreedMetadataFrames { get; init; }

    public long StatusChanges { get; init; }

    public long SourceChanges { get; init; }

    public long SdkErrors { get; init; }

    /// <summary>
    /// Equality compares these numbers and flags only, and the snapshot has no timestamp, so two
    /// snapshots taken at different moments with identical values count as equal.
    /// </summary>
    public long Exceptions { get; init; }

    public bool ReceiveThreadAlive { get; init; }

    public long TotalVideoFrames { get; init; }

    public long DroppedVideoFrames { get; init; }

    public int QueuedVideoFrames { get; init; }

    /// <summary>
    /// The output has the form "NdiReceiverDiagnostics { IsCreated = True, ConnectionCount = 1,
    /// ..., QueuedVideoFrames = 0 }", because bool.ToString gives "True" or "False".
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append("NdiReceiverDiagnostics");
        builder.Append(" { ");
        // PrintMembers always returns true, so the space before the closing brace is always added.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Members are written in declaration order, each after ", " except the first. A new property
    /// must be added here and also to the constructor, Equals, GetHashCode and Deconstruct, or it
    /// will be left out of the text, the comparison and the hash.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("IsCreated = ");
        builder.Append(IsCreated.ToString());
        builder.Append(", ConnectionCount = ");
        builder.Append(ConnectionCount.ToString());
        builder.Append(", CaptureCalls = ");
        builder.Append(CaptureCalls.ToString());
        builder.Append(", NoFramePolls = ");
        builder.Append(NoFramePolls.ToString());
        builder.Append(", VideoFrames = ");
        builder.Append(VideoFrames.ToString());
        builder.Append(", RejectedVideoFrames = ");
        builder.Append(RejectedVideoFrames.ToString());
        builder.Append(", PublishedVideoFrames = ");
        builder.Append(PublishedVideoFrames.ToString());
        builder.Append(", FreedVideoFrames = ");
        builder.Append(FreedVideoFrames.ToString());
        builder.Append(", AudioFrames = ");
        builder.Append(AudioFrames.ToString());
        builder.Append(", FreedAudioFrames = ");
        builder.Append(FreedAudioFrames.ToString());
        builder.Append(", AudioOverruns = ");
        builder.Append(AudioOverruns.ToString());
        builder.Append(", MetadataFrames = ");
        builder.Append(MetadataFrames.ToString());
        builder.Append(", FreedMetadataFrames = ");
        builder.Append(FreedMetadataFrames.ToString());
        builder.Append(", StatusChanges = ");
        builder.Append(StatusChanges.ToString());
        builder.Append(", SourceChanges = ");
        builder.Append(SourceChanges.ToString());
        builder.Append(", SdkErrors = ");
        builder.Append(SdkErrors.ToString());
        builder.Append(", Exceptions = ");
        builder.Append(Exceptions.ToString());
        builder.Append(", ReceiveThreadAlive = ");
        builder.Append(ReceiveThreadAlive.ToString());
        builder.Append(", TotalVideoFrames = ");
        builder.Append(TotalVideoFrames.ToString());
        builder.Append(", DroppedVideoFrames = ");
        builder.Append(DroppedVideoFrames.ToString());
        builder.Append(", QueuedVideoFrames = ");
        builder.Append(QueuedVideoFrames.ToString());
        return true;
    }

    /// <summary>
    /// Inequality is defined as the negation of ==, so the two operators can never disagree.
    /// </summary>
    public static bool operator !=(NdiReceiverDiagnostics left, NdiReceiverDiagnostics right) => !(left == right);

    /// <summary>
    /// The operator calls the typed Equals directly, so comparing two snapshots never boxes them.
    /// </summary>
    public static bool operator ==(NdiReceiverDiagnostics left, NdiReceiverDiagnostics right) => left.Equals(right);

    /// <summary>
    /// The hash is built left to right: each step multiplies the running value by -1521134295 and
    /// adds the next field's hash. For example, with IsCreated true (hash 1) and ConnectionCount 2
    /// (hash 2), the value after two steps is 1 * -1521134295 + 2 = -1521134293. Int overflow wraps
    /// in the default unchecked context, and because position matters, swapping values between
    /// fields usually changes the result.
    /// </summary>
    public override int GetHashCode()
    {
        // Hashing starts from IsCreated alone, which gives 1 for true and 0 for false.
        int hashCode = EqualityComparer<bool>.Default.GetHashCode(IsCreated);
        hashCode = (hashCode * -1521134295) + EqualityComparer<int>.Default.GetHashCode(ConnectionCount);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(CaptureCalls);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(NoFramePolls);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(VideoFrames);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(RejectedVideoFrames);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(PublishedVideoFrames);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(FreedVideoFrames);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(AudioFrames);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(FreedAudioFrames);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(AudioOverruns);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(MetadataFrames);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(FreedMetadataFrames);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(StatusChanges);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(SourceChanges);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(SdkErrors);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(Exceptions);
        hashCode = (hashCode * -1521134295) + EqualityComparer<bool>.Default.GetHashCode(ReceiveThreadAlive);
        // For a long, the hash folds its upper 32 bits into its lower 32 bits, so small
        // non-negative counts hash to themselves.
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(TotalVideoFrames);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(DroppedVideoFrames);
        hashCode = (hashCode * -1521134295) + EqualityComparer<int>.Default.GetHashCode(QueuedVideoFrames);
        return hashCode;
    }

    /// <summary>
    /// Null, or a boxed value of any other type, returns false; a boxed snapshot is unboxed and
    /// compared field by field.
    /// </summary>
    public override bool Equals(object? obj) => obj is NdiReceiverDiagnostics other && Equals(other);

    /// <summary>
    /// The comparison stops at the first differing field and checks fields in declaration order, so
    /// it returns true only when all 21 values are identical.
    /// </summary>
    public readonly bool Equals(NdiReceiverDiagnostics other) =>
        EqualityComparer<bool>.Default.Equals(IsCreated, other.IsCreated) &&
        EqualityComparer<int>.Default.Equals(ConnectionCount, other.ConnectionCount) &&
        EqualityComparer<long>.Default.Equals(CaptureCalls, other.CaptureCalls) &&
        EqualityComparer<long>.Default.Equals(NoFramePolls, other.NoFramePolls) &&
        EqualityComparer<long>.Default.Equals(VideoFrames, other.VideoFrames) &&
        EqualityComparer<long>.Default.Equals(RejectedVideoFrames, other.RejectedVideoFrames) &&
        EqualityComparer<long>.Default.Equals(PublishedVideoFrames, other.PublishedVideoFrames) &&
        EqualityComparer<long>.Default.Equals(FreedVideoFrames, other.FreedVideoFrames) &&
        EqualityComparer<long>.Default.Equals(AudioFrames, other.AudioFrames) &&
        EqualityComparer<long>.Default.Equals(FreedAudioFrames, other.FreedAudioFrames) &&
        EqualityComparer<long>.Default.Equals(AudioOverruns, other.AudioOverruns) &&
        EqualityComparer<long>.Default.Equals(MetadataFrames, other.MetadataFrames) &&
        EqualityComparer<long>.Default.Equals(FreedMetadataFrames, other.FreedMetadataFrames) &&
        EqualityComparer<long>.Default.Equals(StatusChanges, other.StatusChanges) &&
        EqualityComparer<long>.Default.Equals(SourceChanges, other.SourceChanges) &&
        EqualityComparer<long>.Default.Equals(SdkErrors, other.SdkErrors) &&
        EqualityComparer<long>.Default.Equals(Exceptions, other.Exceptions) &&
        EqualityComparer<bool>.Default.Equals(ReceiveThreadAlive, other.ReceiveThreadAlive) &&
        EqualityComparer<long>.Default.Equals(TotalVideoFrames, other.TotalVideoFrames) &&
        EqualityComparer<long>.Default.Equals(DroppedVideoFrames, other.DroppedVideoFrames) &&
        EqualityComparer<int>.Default.Equals(QueuedVideoFrames, other.QueuedVideoFrames);

    /// <summary>
    /// Supports positional deconstruction such as var (created, connections, ...) = snapshot. All
    /// 21 targets must be listed, using discards for unwanted ones, in the same order as the
    /// constructor parameters.
    /// </summary>
    public void Deconstruct(
        out bool IsCreated,
        out int ConnectionCount,
        out long CaptureCalls,
        out long NoFramePolls,
        out long VideoFrames,
        out long RejectedVideoFrames,
        out long PublishedVideoFrames,
        out long FreedVideoFrames,
        out long AudioFrames,
        out long FreedAudioFrames,
        out long AudioOverruns,
        out long MetadataFrames,
        out long FreedMetadataFrames,
        out long StatusChanges,
        out long SourceChanges,
        out long SdkErrors,
        out long Exceptions,
        out bool ReceiveThreadAlive,
        out long TotalVideoFrames,
        out long DroppedVideoFrames,
        out int QueuedVideoFrames)
    {
        IsCreated = this.IsCreated;
        ConnectionCount = this.ConnectionCount;
        CaptureCalls = this.CaptureCalls;
        NoFramePolls = this.NoFramePolls;
        VideoFrames = this.VideoFrames;
        RejectedVideoFrames = this.RejectedVideoFrames;
        PublishedVideoFrames = this.PublishedVideoFrames;
        FreedVideoFrames = this.FreedVideoFrames;
        AudioFrames = this.AudioFrames;
        FreedAudioFrames = this.FreedAudioFrames;
        AudioOverruns = this.AudioOverruns;
        MetadataFrames = this.MetadataFrames;
        FreedMetadataFrames = this.FreedMetadataFrames;
        StatusChanges = this.StatusChanges;
        SourceChanges = this.SourceChanges;
        SdkErrors = this.SdkErrors;
        Exceptions = this.Exceptions;
        ReceiveThreadAlive = this.ReceiveThreadAlive;
        TotalVideoFrames = this.TotalVideoFrames;
        DroppedVideoFrames = this.DroppedVideoFrames;
        QueuedVideoFrames = this.QueuedVideoFrames;
    }
}
