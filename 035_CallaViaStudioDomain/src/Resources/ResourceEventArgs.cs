/*
 * Packages a resource id, event type and optional metadata for event handlers; the values are
 * fixed at construction, and metadata is null when omitted.
 */
namespace CallaVia.Studio.Domain.Resources;

/// <summary>
/// Event args for resource events
/// </summary>
public class ResourceEventArgs : EventArgs
{
    public string ResourceId { get; }
    public ResourceMetadata? Metadata { get; }
    public ResourceEventType EventType { get; }
    
    public ResourceEventArgs(string resourceId, ResourceEventType eventType, ResourceMetadata? metadata = null)
    {
        ResourceId = resourceId;
        EventType = eventType;
        Metadata = metadata;
    }
}
