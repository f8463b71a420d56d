using System.Collections.Immutable;

using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios.Desktop;

namespace CallaVia.Studio.ViewModels.Mini.Scenarios;

/// <summary>
/// Represents the authoring form's complete save request.
/// </summary>
internal sealed class MiniScenarioEditorSubmission
{
   /// <summary>
   /// Initializes an immutable save request.
   /// </summary>
   internal MiniScenarioEditorSubmission(
      long baseRevision,
      long draftRevision,
      ScenarioDocument document,
      ImmutableArray<MiniScenarioAttachmentMaterialCandidate> materials)
   {
      ArgumentNullException.ThrowIfNull(document);
      // Base must be non-negative and the draft may not precede it; equal revisions are allowed,
      // for example base 4 and draft 4.
      if (baseRevision < 0 || draftRevision < baseRevision)
      {
         throw new ArgumentOutOfRangeException(nameof(draftRevision));
      }
      // A default ImmutableArray would throw on enumeration, so it is rejected; an empty array is
      // accepted.
      if (materials.IsDefault)
      {
         throw new ArgumentException("Materials must be initialized.", nameof(materials));
      }

      BaseRevision = baseRevision;
      DraftRevision = draftRevision;
      Document = document;
      Materials = materials;
   }

   /// <summary>Gets the existing draft revision whose metadata was edited.</summary>
   internal long BaseRevision { get; }

   /// <summary>Gets the attachment-advanced draft revision represented by the form.</summary>
   internal long DraftRevision { get; }

   /// <summary>Gets the authored document.</summary>
   internal ScenarioDocument Document { get; }

   /// <summary>Gets material candidates to persist atomically with the document.</summary>
   internal ImmutableArray<MiniScenarioAttachmentMaterialCandidate> Materials { get; }
}
