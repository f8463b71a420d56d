/*
 * Holds one cloud publication attempt as an immutable record: identities fixed when it starts,
 * upload progress, and the committed outcome. Every change builds a new instance through the
 * constructor, so the checks there run again on each step and on JSON deserialization, where
 * unknown members are rejected. Start creates the identities, ToUploadState hands the upload part
 * to the prepare phase, WithUpload folds that phase's returned state back in, and With records
 * retention, resume and outcome details.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Services.ProjectSync.Cloud;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ProjectSyncCloudPublication
{
    [JsonConstructor]
    public ProjectSyncCloudPublication(
        Guid prepareOperationId,
        Guid candidateId,
        Guid baseRevisionId,
        string expectedHeadToken,
        Guid commitOperationId,
        Guid ackOperationId,
        Guid? retentionId = null,
        IReadOnlyDictionary<Guid, Guid>? completeOperations = null,
        Guid? resumeOperationId = null,
        string? outcome = null,
        Guid? candidateRevisionId = null,
        long? publishedGeneration = null,
        string? publishedHeadToken = null,
        long uploadedBytes = 0,
        int uploadedObjects = 0)
    {
        // All five identities must be set; whichever one is empty, the exception names
        // prepareOperationId.
        if (prepareOperationId == Guid.Empty || candidateId == Guid.Empty ||
            baseRevisionId == Guid.Empty || commitOperationId == Guid.Empty ||
            ackOperationId == Guid.Empty)
        {
            throw new ArgumentException(
                "Publication identities cannot be empty.",
                nameof(prepareOperationId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(expectedHeadToken);
        // A null outcome means nothing is committed yet; any string other than the two accepted
        // ones throws.
        if (outcome is not null and not "published" and not "conflict_retained")
        {
            throw new ArgumentOutOfRangeException(nameof(outcome));
        }

        // Either outcome, including a conflict, needs both the candidate revision and the
        // retention identity.
        if (outcome is not null &&
            (candidateRevisionId is null || retentionId is null))
        {
            throw new InvalidDataException(
                "A committed publication must keep its candidate revision.");
        }

        // Only a published outcome needs the generation and head token; a retained conflict may
        // leave them null.
        if (outcome == "published" &&
            (publishedGeneration is null || publishedHeadToken is null))
        {
            throw new InvalidDataException(
                "A published candidate must keep its head generation.");
        }

        ArgumentOutOfRangeException.ThrowIfNegative(uploadedBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(uploadedObjects);

        PrepareOperationId = prepareOperationId;
        CandidateId = candidateId;
        BaseRevisionId = baseRevisionId;
        ExpectedHeadToken = expectedHeadToken;
        CommitOperationId = commitOperationId;
        AckOperationId = ackOperationId;
        RetentionId = retentionId;
        // The map is copied, so later changes to the caller's dictionary do not reach this record.
        CompleteOperations = completeOperations is null
            ? new Dictionary<Guid, Guid>()
            : new Dictionary<Guid, Guid>(completeOperations);
        ResumeOperationId = resumeOperationId;
        Outcome = outcome;
        CandidateRevisionId = candidateRevisionId;
        PublishedGeneration = publishedGeneration;
        PublishedHeadToken = publishedHeadToken;
        UploadedBytes = uploadedBytes;
        UploadedObjects = uploadedObjects;
    }

    public Guid PrepareOperationId { get; }

    public Guid CandidateId { get; }

    public Guid BaseRevisionId { get; }

    public string ExpectedHeadToken { get; }

    public Guid CommitOperationId { get; }

    public Guid AckOperationId { get; }

    public Guid? RetentionId { get; }

    public IReadOnlyDictionary<Guid, Guid> CompleteOperations { get; }

    public Guid? ResumeOperationId { get; }

    public string? Outcome { get; }

    public Guid? CandidateRevisionId { get; }

    public long? PublishedGeneration { get; }

    public string? PublishedHeadToken { get; }

    public long UploadedBytes { get; }

    public int UploadedObjects { get; }

    internal ProjectSyncCloudUploadState ToUploadState()
    {
        // Retention is set only after Start, so calling this on a freshly started publication
        // throws.
        if (RetentionId is not { } retentionId)
        {
            throw new InvalidDataException(
                "Upload requires the prepared retention identity.");
        }

        return new ProjectSyncCloudUploadState(
            "prepare",
            PrepareOperationId,
            CandidateId,
            retentionId,
            CompleteOperations,
            ResumeOperationId,
            UploadedBytes,
            UploadedObjects);
    }

    internal ProjectSyncCloudPublication WithUpload(
        ProjectSyncCloudUploadState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Rejects state from a different prepare operation, candidate or retention, so progress
        // cannot be merged into the wrong publication.
        if (state.PrepareOperationId != PrepareOperationId ||
            state.CandidateId != CandidateId ||
            state.RetentionId != RetentionId)
        {
            throw new InvalidDataException(
                "Upload state belongs to another candidate.");
        }

        // Upload counters and completed operations are taken from the state as totals and replace
        // the current ones, unlike With, which adds counts.
        return new(
            PrepareOperationId,
            CandidateId,
            BaseRevisionId,
            ExpectedHeadToken,
            CommitOperationId,
            AckOperationId,
            RetentionId,
            state.CompleteOperations,
            state.ResumeOperationId,
            Outcome,
            CandidateRevisionId,
            PublishedGeneration,
            PublishedHeadToken,
            state.UploadedBytes,
            state.UploadedObjects);
    }

    /// <summary>
    /// Creates new prepare, candidate, commit and acknowledgement identities; retention, outcome
    /// and resume stay null and both counters start at zero.
    /// </summary>
    internal static ProjectSyncCloudPublication Start(
        Guid baseRevisionId,
        string expectedHeadToken) =>
        new(
            Guid.NewGuid(),
            Guid.NewGuid(),
            baseRevisionId,
            expectedHeadToken,
            Guid.NewGuid(),
            Guid.NewGuid());

    /// <summary>
    /// A null argument keeps the current value, so apart from the resume identity nothing can be
    /// cleared; clearResume wins over a passed resumeOperationId. The byte and object counts are
    /// added, not replaced: 100 stored bytes with uploadedBytes 50 give 150.
    /// </summary>
    internal ProjectSyncCloudPublication With(
        Guid? retentionId = null,
        IReadOnlyDictionary<Guid, Guid>? completeOperations = null,
        Guid? resumeOperationId = null,
        bool clearResume = false,
        string? outcome = null,
        Guid? candidateRevisionId = null,
        long? publishedGeneration = null,
        string? publishedHeadToken = null,
        long uploadedBytes = 0,
        int uploadedObjects = 0) =>
        new(
            PrepareOperationId,
            CandidateId,
            BaseRevisionId,
            ExpectedHeadToken,
            CommitOperationId,
            AckOperationId,
            retentionId ?? RetentionId,
            completeOperations ?? CompleteOperations,
            clearResume ? null : resumeOperationId ?? ResumeOperationId,
            outcome ?? Outcome,
            candidateRevisionId ?? CandidateRevisionId,
            publishedGeneration ?? PublishedGeneration,
            publishedHeadToken ?? PublishedHeadToken,
            UploadedBytes + uploadedBytes,
            UploadedObjects + uploadedObjects);
}
