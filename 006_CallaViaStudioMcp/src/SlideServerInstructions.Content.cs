/*
 * Holds one part of the partial SlideServerInstructions class: a constant Markdown guide that
 * gives a calling model the short authoring workflow for native video slides. It then points the
 * caller at six design_get_guide topics for detail. The block is only text and holds no logic, so
 * the class keeps each instruction text in its own file.
 */
namespace CallaVia.Studio.Mcp;

internal static partial class SlideServerInstructions
{
    /// <summary>
    /// The raw string's closing quotes sit at column zero, so no indentation is stripped and the
    /// three-space continuation lines under steps 2 and 4 keep their spaces. If the closing quotes
    /// were indented, every content line would have to be indented at least as far.
    /// </summary>
    public const string Guide =
        """
# CallaVia authoring overview

Create native editable video compositions: text, images, geometry, motion and the intended speaker area.
Discover the tools on this connection; author content in the calling model rather than a nested generator.

1. Read project_list and motion_get_context. Preserve existing projects; use project_create for a new document.
2. For camera-based work, read composition_get_context and design_get_guide(topic="presenter").
   A full-frame background camera and the person inside it occupy different regions.
3. Fetch motion_get_schema, choose an art direction and author the current native MotionDeckSpec contract.
4. Validate, inspect motion_preview at key times and review transition frames. For presenter layouts,
   composition_preview shows a diagnostic guide placeholder; inspect live output for actual camera claims.
5. Re-read document identity, then motion_apply with token/revision and one unique operation key.
6. Save a portable native project and verify any requested video. Report material remaining limitations.

## Load the relevant topic

Call design_get_guide(topic=...) for one of:
- presenter: camera viewport, person region, guide semantics and source preservation.
- composition: content placement, hierarchy and speaker-aware layouts.
- motion: element movement, easing, transition direction and review.
- review: native inspection, live output, repair and evidence boundaries.
- delivery: guarded native save and verified export.
- reference: full tool-name mapping, SlideSpec profile, contracts and current operational limits.

The same topics are bundled as skill resources. Clients may load the packaged skills or read these tools.
Guidance and detached validation work through the CLI while Studio is closed; live project tools require Studio.
Never invent facts, measured results, camera availability or asset rights. Use supplied sources and actual findings.
""";
}
