/*
 * Validates and holds an immutable scenario: its identifier, display name, text, declared
 * resources and the identifiers of attached resources. The constructor checks the scalar arguments
 * first, then walks resources and attachments once each, requiring strictly ascending ordinal
 * identifiers and filling one lookup set per list. Two final passes require that the two lists
 * name exactly the same identifiers, so every resource is attached and every attachment is
 * declared. Properties are assigned only after every check passes.
 */
using System.Collections.Immutable;

namespace CallaVia.Studio.Domain.Mini.Scenarios;

public sealed class ScenarioDocument
{
    public ScenarioDocument(
        Guid scenarioId,
        string name,
        string text,
        ImmutableArray<ScenarioResource> resources,
        ImmutableArray<ScenarioResourceId> attachmentResourceIds)
    {
        if (scenarioId == Guid.Empty)
        {
            throw new ArgumentException("Scenario identifier must not be empty.", nameof(scenarioId));
        }

        ScenarioTextRules.ValidateDisplayName(name, nameof(name));
        ArgumentNullException.ThrowIfNull(text);
        // A default ImmutableArray has no backing array and throws when enumerated, so it is
        // rejected here rather than treated as empty.
        if (resources.IsDefault)
        {
            throw new ArgumentException("Resources must be initialized.", nameof(resources));
        }

        if (attachmentResourceIds.IsDefault)
        {
            throw new ArgumentException(
                "Attachment resource identifiers must be initialized.",
                nameof(attachmentResourceIds));
        }

        // The ordinal comparer matches the ordinal ordering check below, so identifiers that
        // differ only in case count as distinct.
        HashSet<string> declaredResources = new(StringComparer.Ordinal);
        ScenarioResource? previousResource = null;
        foreach (ScenarioResource resource in resources)
        {
            if (resource is null)
            {
                throw new ArgumentException("Resources must not contain null elements.", nameof(resources));
            }

            // Comparing each identifier with the previous one, a result of zero or more rejects
            // both duplicates and descending order; for example identifiers "a","a" or "b","a"
            // both throw.
            if (previousResource is not null &&
                StringComparer.Ordinal.Compare(previousResource.Id.Value, resource.Id.Value) >= 0)
            {
                throw new ArgumentException(
                    "Resources must be unique and sorted by identifier.",
                    nameof(resources));
            }

            declaredResources.Add(resource.Id.Value);
            previousResource = resource;
        }

        HashSet<string> attachments = new(StringComparer.Ordinal);
        ScenarioResourceId? previousAttachment = null;
        foreach (ScenarioResourceId attachment in attachmentResourceIds)
        {
            if (attachment is null)
            {
                throw new ArgumentException(
                    "Attachment resource identifiers must not contain null elements.",
                    nameof(attachmentResourceIds));
            }

            if (previousAttachment is not null &&
                StringComparer.Ordinal.Compare(previousAttachment.Value, attachment.Value) >= 0)
            {
                throw new ArgumentException(
                    "Attachment resource identifiers must be unique and sorted.",
                    nameof(attachmentResourceIds));
            }

            attachments.Add(attachment.Value);
            previousAttachment = attachment;
        }

        // Runs after the ordering pass, so every attachment is already known to be non-null; each
        // must appear among the declared resource identifiers.
        foreach (ScenarioResourceId attachment in attachmentResourceIds)
        {
            if (!declaredResources.Contains(attachment.Value))
            {
                throw new ArgumentException(
                    "Every attachment resource identifier must reference a declared resource.",
                    nameof(attachmentResourceIds));
            }
        }

        // Reverse of the previous loop; together they make the two identifier sets equal, so a
        // resource that is not attached throws.
        foreach (ScenarioResource resource in resources)
        {
            if (!attachments.Contains(resource.Id.Value))
            {
                throw new ArgumentException(
                    "Every declared resource must be an attachment.",
                    nameof(resources));
            }
        }

        ScenarioId = scenarioId;
        Name = name;
        Text = text;
        Resources = resources;
        AttachmentResourceIds = attachmentResourceIds;
    }

    public Guid ScenarioId { get; }

    public string Name { get; }

    public string Text { get; }

    public ImmutableArray<ScenarioResource> Resources { get; }

    public ImmutableArray<ScenarioResourceId> AttachmentResourceIds { get; }
}
