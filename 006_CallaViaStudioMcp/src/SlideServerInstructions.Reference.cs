/*
 * Adds the long technical reference to the partial SlideServerInstructions class as one constant
 * Markdown text. It maps each tool's stdio name to its HTTP name and walks through the workflow,
 * native documents and playback. It then covers the MotionDeckSpec apply contract with tokens,
 * revisions and idempotency keys, scene patching, source evidence, image import, the SlideSpec
 * profile, and the validation, mutation and preview limits. Nothing in it runs: every name, error
 * code and number is literal prose, so a renamed tool or changed limit only shows up here through
 * a manual edit.
 */
namespace CallaVia.Studio.Mcp;

internal static partial class SlideServerInstructions
{
    /// <summary>
    /// Several stated limits interact, so check them together when editing one. The preview cap of
    /// 1920x1080 equals the 2073600-pixel bound. An imported 4096x4096 image passes the side limit,
    /// but its 16777216 pixels exceed the 8388608-pixel cap. At 60 fps the 3600-frame export cap
    /// stops a deck at 60 seconds, before the 120-second limit. At 1920x1080 the 2-billion-pixel
    /// budget allows about 964 frames. Braces in the JSON example need no escaping because the
    /// literal is not interpolated.
    /// </summary>
    public const string TechnicalReference =
        """
# CallaVia authoring guide

This guide describes native MotionDeckSpec authoring and the optional SlideSpec template profile.
Timed native preview supports detached text/shapes/templates and imported PNG/JPEG images.
Use the caller's model to author content directly; no nested sampling is needed
for authoring, visual review or repair.

## Tool discovery

List tools on your connection. The stdio bridge and direct HTTP endpoint currently
expose different names for the same operations (stdio / HTTP):
- project_get_state / get_state
- themes_list / list_themes
- theme_get_layout / get_layout
- slide_validate_spec / validate_spec
- slide_generate_from_spec / generate_from_spec
- preview_snapshot_thumbnail / snapshot_thumbnail
- preview_snapshot_full / snapshot_full
- slide_add / add; element_add_text / add_text
- slide_remove / remove; slide_move / move; slide_set_title / set_title
- slide_set_current / set_current; element_delete / delete
design_get_guide has the same name on both transports and makes no project changes.
motion_get_schema, motion_validate, motion_preview, motion_preview_transition, motion_get_context, motion_apply,
motion_get_patch_schema, motion_get_scene, motion_patch, motion_import_asset and
motion_release_asset share names on both transports.
project_list/create/open/activate/rename/save/save_as, playback_get_state/control/navigate,
motion_list_fonts, motion_list_assets, motion_reuse_asset, preview_capture,
motion_preview_batch and motion_export_video also share names.
Guidance and Motion validation are available even when Studio is closed. Live project
operations require Studio with MCP enabled.

## Workflow

1. Read project_list and motion_get_context to preserve existing work and avoid duplicate slides.
   Create a separate document with project_create when starting a new presentation.
2. Establish the story, supplied facts, desired slide count and speaker area.
   Never invent metrics, quotations, citations, customer claims or asset rights.
3. For template-based slides, list themes; fetch only the layouts you intend to use.
   Layout responses include slot geometry, curated examples and theme constraints.
   Treat examples as design references, not as factual content to copy.
4. Fetch motion_get_schema and author MotionDeckSpec JSON: freeform composition,
   optional templates or composed slides, imported assets and explicit native tracks.
   Template layout, palette and slot IDs must come from the catalog.
5. Call motion_validate; repair blocking findings. Inspect motion_preview images
   at key times and motion_preview_transition at boundaries. Review readability,
   contrast, spacing, supplied facts and reserved speaker areas yourself.
6. Re-read motion_get_context and apply with its token/revision and a unique key.
   Validation and measured layout findings alone do not prove visual quality.
7. For current editor content, inspect motion_get_scene and repair with motion_patch.
   Preview again after changes. SlideSpec via generate_from_spec remains an optional
   template-only profile using the same native compiler and atomic publication.
8. Use playback_navigate and playback_control to inspect the live presentation.
   Save a portable native .vlsp with project_save_as; retain its returned file SHA-256.

## Native documents and playback

project_list returns workspaceRevision, active document token and per-document content/saved
revisions. create/open/activate require the workspace revision and an idempotency key;
rename/save/save_as require document token/content revision and a key. Existing dirty tabs
remain open. Active text drafts reject operations instead of being silently committed.
Exact successful retries return historical receipts; refresh project_list afterward.
project_save_as accepts an absolute local .vlsp path in an existing directory and defaults
to no overwrite. Replacement and project_save require expectedFileSha256 from a prior save
receipt or trusted local inspection. Native writers share a lock; external programs must
cooperate for replacement hash checks. A successful archive installation remains committed
even if later bookkeeping fails; inspect any SAVE_POST_COMMIT_WARNING.

playback_get_state returns current document/slide/revision and playbackGeneration.
playback_control accepts play (start or resume), restart, pause, stop, seek, next_step and
previous_step. Commands never toggle implicitly. seek pauses at phase-local timeMs and
requires a valid releasedClickOrdinal; it cannot cross an unreleased click boundary.
playback_navigate(mode=transition) uses native exit/transition/entry navigation;
mode=silent selects an editing pose. Both paths cancel superseded navigation.
Transport state describes the controller, not proof that a GPU frame was presented.

preview_capture returns a live Windows GPU PNG paired with render-owned document/revision,
slide, frameId, playbackGeneration/phase/time and transition identity. Supply the expected
documentToken, expectedRevision and slideId; optional generation/time/phase and afterFrameId
narrow the match. Pause/seek before requiring an exact time. Transitions are excluded unless
allowTransition=true. timeoutMs is 1..5000; PREVIEW_TIMEOUT means no matching completed frame,
not a successful stale snapshot. The native preview must be visible.

## MotionDeckSpec contract

Fetch motion_get_schema, then author schemaVersion 2.0 JSON and pass it as the
specJson string to motion_validate. Supports template, composed and freeform
native text/images, geometric shapes and lines, explicit typed keyframes, easing and native transitions.
Template tracks target slot role IDs; freeform tracks target local element IDs.
Images use imported opaque asset references. Validation checks native references and timing
in addition to JSON Schema. Errors return isError=true and structured findings
with code, severity, path, message, expected, actual and repairHint.
durationMs bounds the authored timeline; it does not enable automatic slide advance.
This tool compiles detached scenes only: it never applies changes or renders pixels.

To apply a validated Motion deck, call motion_get_context and pass its exact
documentToken and revision as expectedRevision to motion_apply, with specJson and
a unique idempotencyKey (1..128 ASCII letters, digits, hyphen or underscore).
mode=append requires new slide IDs; upsert replaces matching IDs and retains other
slides; replace replaces the full slide set. Each successful request is one undo
command. Document switches, closing, concurrent edits and cancellation before commit
reject the request and roll back the published scene snapshot.
Retry an uncertain response with the exact same request and key. A replay returns the
original commit receipt, including its historical revision, without changing the
project even if the user has since undone it. Never reuse a key for changed input.
Receipts live with the open document storage (1024 successful unique keys maximum);
failures do not consume keys. Re-read context after a conflict. Legacy SlideSpec
generation and low-level tools below still have their documented mutation limits.
New apply/patch requests return DOCUMENT_BUSY while the native editor has an active
text draft. Finish or cancel that edit first; receipt replays remain available.

## Native scene repair

Fetch motion_get_patch_schema and inspect motion_get_scene(slideId). Its documentToken,
revision, native element IDs and native track IDs describe current editor content.
Pass those values as documentToken, expectedRevision and slideId to motion_patch,
with a unique idempotencyKey and patchJson:{schemaVersion:"2.0",operations:[...]} encoded
as a JSON string. Operations: setText, setBounds, partial setStyle, upsertTrack, removeTrack,
setContentEvidence, setTextContent, setLine, setGroup, setPath, setPivot and setClips.
IDs are exact native IDs, including slashes; do not prefix them again.
setText replaces plain text and clears rich runs/paragraphs. setStyle.rotation changes
base rotation; a rotation track is the native rotation offset from that base.
Colors use #RRGGBB or #RRGGBBAA. Shape fill:null creates/removes fill-free geometry; a transparent
color remains a real fill with native interior hit-testing.
Patch targets must be unlocked supported text, image, geometric or line elements. Specialized
native content and PDF appearance text requiring a replacement font remain editor-owned.
Track replacement preserves target, order and folder; interactive branches cannot be replaced.
Removing a referenced track is rejected unless the same patch repairs its dependents.
Snapshot budget: 500 elements, 1000 tracks, 4 MiB serialized scene, 16 MiB estimated element data.
The patch preserves current native content, resource references and unchanged source objects.
Success is one undo command; changed=false means no revision or history entry was added.
Exact retries return the original receipt, including after undo. Inspect and use a fresh
key/revision for a subsequent edit. Inspection omits resource paths and opaque content,
except validated content evidence described below.

Text content supports exact concatenated rich runs and UTF-16 paragraph ranges.
Style includes alignment, weight/slant, underline/strikethrough, tracking, line spacing,
insets, wrapping, clipping and autofit. setTextContent replaces rich content as a whole;
omitted runs/paragraphs clear old ranges. Read schema for ranges, inheritance and units.
motion_list_fonts lists the rendering host's installed and bundled families. Native preview
text.fonts reports actual physical families/weights/slants, glyph fallback and missing glyphs
by UTF-16 range. Font availability alone does not prove glyph coverage.
Native shapes include the geometric kinds and editable path in the schema. Paths use bounded
move/line/quad/cubic/close commands with normalized 0..1 points and nonzero/evenOdd fill rules.
Lines expose normalized authored endpoints, routing, control point, stroke and endings;
motion_get_scene reports native endpoint coordinates in canvas pixels. Image framing exposes zoom/pan.
pivot is a normalized rotation origin, default (0.5,0.5). clips is an intersect chain of up to
eight paths, each with an optional six-number affine transform mapping path unit coordinates
into the element's unit box. Empty clips removes masking. Each element owns its mask chain;
apply the same mapped mask to group members when a shared composition mask is required.
motion_get_scene returns structured path, pivot and clips for repair and native save/reopen.
group assigns a flat selection group; it does not create a nested transform container.

## Text source evidence

A slide may declare contentEvidence:{coverage:"allText"|"declaredText",items:[...]}.
Each item has elementId (local element ID or template slot name), kind (quotation or
paraphrase), and sources:[{id,locator,excerpt}]. Use only supplied source content.
allText requires evidence for every native text element, including template text.
declaredText reports missing coverage as a warning, not as proof that other text is nonfactual.
A quotation must occur exactly and in full in at least one supplied excerpt. Paraphrases
always require semantic review. Locators are descriptive data; the server never opens them.
Maximum: 500 items per slide, 8 sources per item, 64-character source IDs, 1024-character
locators and 4096-character excerpts, still within the overall spec JSON budget.
Source IDs must identify consistent content within a submitted deck or patched scene;
they are caller-defined labels, not a global trusted-source registry. Native metadata stores a version,
text hash, kind and supplied sources; it survives serialization, copy and undo.
motion_get_scene reports current contentEvidence; preview checks the displayed text.
UI edits and setText can make evidence stale. To explicitly rebind reviewed sources,
patch {op:"setContentEvidence",elementId:<native ID>,evidence:{kind,sources}} after
changing the text; evidence:null removes it. This is one normal undoable patch.
New evidence requires well-formed native text within 32768 UTF-16 code units.
PDF appearance text renders an image: new evidence is rejected until it becomes editable
text, while loaded evidence reports unsupported instead of matching the extracted text.
Hash equality and matching quotation text prove only correspondence to supplied data.
They do not verify source authenticity, factual truth or support for a paraphrase.
Findings remain in validate/preview/apply/patch responses and exact retry receipts.

## Imported images

motion_import_asset accepts sourceKind bytes (plain base64) or https (public HTTPS URL),
source, and caller-supplied attribution. State unknown creator/license explicitly;
rights are not verified. Filesystem paths, redirects, proxies and private destinations
are rejected. HTTPS is port 443 only, with a 15-second deadline and checked DNS/IP pinning.
Input/output limit: 8 MiB, side 4096, 8388608 pixels. JPEG is decoded and normalized to PNG;
the native decoder may repair JPEG entropy, so this is not a corruption detector.
Returned SHA-256 and dimensions describe retained bytes. URLs are not retained.
Cache: 64 references/64 MiB, fixed 30-minute lifetime; one import at a time.
Exact content/sourceKind/attribution retries reuse a handle without renewing its expiry.
Use assets:[{id:"photo",assetRef:"[returned opaque token]"}] and an image element with
content:{assetId:"photo"}, style:{stretch:"uniform"}, plus normal bounds/zIndex/semanticRole.
Other stretch values: uniformToFill, fill, none. Manifest is limited to 64 entries.
motion_validate checks references within the spec offline; preview/apply additionally
require live cached assets. Image instances are limited to 128 MiB decoded per deck.
motion_release_asset frees temporary cache capacity; committed document resources and
captured previews remain valid. Apply stores trusted resource paths and provenance in
native elements. Exact apply replay does not require assets still to be cached.
motion_list_assets(scope=temporary) recovers unexpired handles after reconnect.
scope=document requires the current token/revision and paginates actual bound owned image
bytes (offset, limit 1..16). Rejected entries are not reusable. Document resources have no
temporary-cache expiry; SHA describes admitted normalized bytes, not unchecked file metadata.
motion_reuse_asset re-admits a discovered resourceId as a temporary handle, including after
reopening a saved presentation. Attribution remains caller-supplied and unverified.

## SlideSpec contract

Example shape (replace bracketed values with actual catalog IDs and supplied content):
{
  "slides": [{
    "title": "[slide title]",
    "layoutId": "[layout ID]",
    "paletteId": "[palette ID]",
    "zone": "right",
    "slots": { "[slot role]": "[content]" }
  }]
}

Pass this object as the specJson string and supply themeId separately.
Per-slide zone overrides the tool-level zone. Zones: right (default, speaker left),
left, full, right-third, center. Choose the zone from the user's composition.
Fetch layout details for the chosen zone before filling its slots.
Use line breaks where they clarify meaning; text also wraps automatically.
Slot presence and valid JSON alone cannot guarantee that rendered text fits.
Keep a coherent palette and type hierarchy across the deck.

Low-level slide/element tools support focused edits and empty-slide construction;
they bypass template validation. Inspect their parameter schemas and verify pixels.
They do not expose the full native scene graph or animation timeline.

## Validation and mutation limits

validate_spec returns valid, slideCount, translatedCount and findings.
Each finding has severity, rule, detail and elementId when available.
A valid result can still contain warnings. Read them before applying.
Current batch limits are 50 slides and 131072 specJson characters.
Author specs in the calling agent. The server does not call a nested model or
silently substitute stub-generated content. generate_from_outline was removed.

Slide additions, removal, reordering and title changes use document-scoped undo.
generate_from_spec publishes its entire batch as one native transaction and one undo
command, returning documentToken and revision. It rejects document switches, active
text drafts and concurrent changes before commit. Legacy calls have no idempotency
key: inspect project state before retrying an uncertain response. Use Motion apply
or patch when an exact retry receipt is required.

## Preview limits

motion_preview compiles specJson without changing the project and renders slideId
(local authored ID) at timeMs in phase entry/exit/emphasis. width defaults to 960;
height follows canvas aspect. Output is limited to 1920x1080 and 2073600 pixels.
releasedClickOrdinal defaults to zero; click-triggered tracks remain waiting until
explicitly released. The native CPU compositor returns PNG and structured metadata.
inspection reports the same native pose: animated bounds, effective base font size,
glyph ink bounds, scrolling, clipping and autofit warnings in document canvas units.
Hidden elements retain measurements but do not produce visible-layout warnings.
Rich text base/first-line metrics do not describe every run. A warning is a review
cue, not proof of a bad design; entrance and exit poses may intentionally be off-canvas.
Factuality, narrative quality, contrast, occlusion and motion between
samples remain explicitly unassessed. Check supplied sources and inspect pixels.
One preview may run at a time; PREVIEW_BUSY can be retried after the active request.
Invalid animated geometry, unsupported elements and resource backgrounds fail instead
of silently disappearing or becoming placeholders.

motion_preview_transition samples the native transition between distinct local
fromSlideId/toSlideId. timeMs is transition-local; fromTimeMs, fromPhase (exit by
default) and fromReleasedClickOrdinal freeze the outgoing pose. Incoming entry stays
at zero with no released clicks. Backward navigation resolves the source boundary
and reverses directional transitions. Cut accepts only timeMs=0. Inspection describes
each rendered scene pose, not transition clipping; cut inspects only the incoming pose.
Both preview tools share one admission gate and the cumulative decoded-image budget.
Inspect several key times; one PNG does not prove motion quality.

motion_preview_batch renders a labeled contact sheet for 1..32 explicit samplesJson entries.
Each entry requires slideId and integer timeMs; optional phase/releasedClickOrdinal and
toSlideId describe native poses or transition samples. Cells have width <=960, columns 1..8;
the sheet is bounded to 4096 per axis and 16 megapixels. Per-sample inspection accompanies PNG.
motion_export_video renders the detached deck to a new absolute local .mp4 path using native
H.264 encoding. It includes authored entry timelines and optional transitions, without audio.
Interactive/click-triggered tracks require a release schedule and are rejected by this export;
use explicit batch samples for those poses. Limits: 120 seconds, 3600 frames, 2 billion rendered
pixels, 512 MiB, even dimensions <=1920x1080 and integer fps 1..60. Existing files are never
overwritten; cancellation/failure removes the partial export. Verify the returned frame count
and decode the resulting video before claiming motion was reviewed.

Thumbnail: PNG from the CPU thumbnail renderer for static text, shapes, ink,
images and PDF. Live camera/video/browser/screen sources are excluded.
Full preview: PNG from the current D3D11 preview target on Windows, including
live sources; it is the current visible frame, not a requested animation time.
Neither legacy snapshot operation is a deterministic timeline render or a motion-quality gate.
Do not claim an animation was visually verified from a static thumbnail.
""";
}
