/*
 * Combines document state, live-output snapshots and a list of blocking causes into one immutable
 * record. Only the blocks list decides whether mutation may proceed; CanMutate does not read
 * Document or LiveOutputs.
 */
using System.Collections.Generic;

namespace CallaVia.Studio.Services.ProjectSync.Workspace;

/// <summary>
/// Coherent account of why project mutation is safe, or why it must be refused.
/// </summary>
public sealed record ProjectMutationSnapshot
{
    public ProjectMutationSnapshot(
        ProjectDocumentMutationSnapshot Document,
        IReadOnlyList<ProjectLiveOutputSnapshot> LiveOutputs,
        IReadOnlyList<ProjectMutationBlock> Blocks)
    {
        this.Document = Document;
        this.LiveOutputs = LiveOutputs;
        this.Blocks = Blocks;
    }

    public ProjectDocumentMutationSnapshot Document { get; init; }
    public IReadOnlyList<ProjectLiveOutputSnapshot> LiveOutputs { get; init; }
    public IReadOnlyList<ProjectMutationBlock> Blocks { get; init; }
    /// <summary>
    /// An empty Blocks list yields true, while one or more entries, say two, yield false. Blocks
    /// must not be null, because Count is read from it.
    /// </summary>
    public bool CanMutate => Blocks.Count == 0;

    public void Deconstruct(
        out ProjectDocumentMutationSnapshot Document,
        out IReadOnlyList<ProjectLiveOutputSnapshot> LiveOutputs,
        out IReadOnlyList<ProjectMutationBlock> Blocks)
    {
        Document = this.Document;
        LiveOutputs = this.LiveOutputs;
        Blocks = this.Blocks;
    }
}
