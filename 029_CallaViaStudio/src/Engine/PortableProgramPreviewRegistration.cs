/*
 * Delegate that returns a display registration for an edited element id, which may be null, and a
 * callout anchor that defaults to None.
 */
namespace CallaVia.Studio.Engine;

delegate Output.PortableProgramDriver.DisplayRegistration
    PortableProgramPreviewRegistration(
        string? editingElementId,
        Domain.Elements.GeometricCalloutAnchor
            editingCalloutAnchor = Domain.Elements.GeometricCalloutAnchor.None);
