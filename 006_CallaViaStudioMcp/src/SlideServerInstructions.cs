/*
 * Holds the one-line summary text of the partial class, which sends a caller to the discovery and
 * guide tools before any mutation.
 */
namespace CallaVia.Studio.Mcp;

internal static partial class SlideServerInstructions
{
    public const string Text =
        "CallaVia Studio: discover setup, recording, camera, audio, outputs and editing with studio_search_capabilities; read studio_get_guide. studio_get_overview reads live state, not device readiness. For visual work read design_get_guide and composition_get_context, then motion_get_schema. Validate and inspect native previews; re-read document token/revision before mutations with a unique key. Preserve sources and existing work. Never invent devices, facts, asset rights or successful output.";
}
