/*
 * Exposes five MCP prompts, and each one wraps the user's brief around one authoring workflow from
 * the knowledge catalog. Each public method only sets a prompt name and a skill name, then hands
 * off to Prompt. Prompt checks the brief, finds the skill whose frontmatter name matches, and
 * reads that skill's main resource text. It returns one string with a usage note, the skill URI,
 * the URIs of its other files, the guide text and the brief, and a missing skill or unreadable
 * guide throws when the prompt is requested.
 */
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Linq;

namespace CallaVia.Studio.Mcp.Authoring;

[McpServerPromptType]
public sealed class AuthoringPromptTools
{
    /// <summary>
    /// The Name here is the prompt name that clients see, while the string passed to Prompt must
    /// match exactly one skill's frontmatter name, or the lookup throws.
    /// </summary>
    [McpServerPrompt(Name = "studio_operator")]
    [Description("Help a user configure and operate CallaVia: discover capabilities, choose sources/audio, prepare and verify a recording or presentation using current native tools.")]
    public static string StudioOperator(
        [Description("The user's desired Studio workflow, known sources and output constraints.")] string brief)
        => Prompt("callavia-studio-operator", brief);

    [McpServerPrompt(Name = "studio_diagnostics")]
    [Description("Diagnose CallaVia black/silent/frozen output or an uncertain recording using bounded native evidence and exact operation ownership.")]
    public static string StudioDiagnostics(
        [Description("The user's symptom, intended source/output and known failure evidence.")] string brief)
        => Prompt("callavia-studio-diagnostics", brief);

    [McpServerPrompt(Name = "presenter_story")]
    [Description("Plan and author a CallaVia story with a presenter. A full-frame background camera can contain a person only on one side; reserve the person's declared region separately from the camera frame.")]
    public static string PresenterStory(
        [Description("The user's presentation brief, including known presenter placement and desired output.")] string brief)
        => Prompt("callavia-presenter-story", brief);

    [McpServerPrompt(Name = "motion_design")]
    [Description("Create native CallaVia motion design with deliberate typography, image framing, element animation, transitions and visual review.")]
    public static string MotionDesign(
        [Description("The user's visual story and motion-design brief.")] string brief)
        => Prompt("callavia-motion-design", brief);

    [McpServerPrompt(Name = "visual_review")]
    [Description("Review a CallaVia scene for readability, presenter/content placement and motion before making guarded repairs.")]
    public static string VisualReview(
        [Description("What the user wants reviewed, including known design or presenter constraints.")] string brief)
        => Prompt("callavia-visual-review", brief);

    private static string Prompt(string name, string brief)
    {
        // A brief of only whitespace counts as empty, and the 8192 limit applies to UTF-16 length.
        // Failing either check becomes an MCP invalid-params error, not a server fault.
        if (string.IsNullOrWhiteSpace(brief) || brief.Length > 8192)
        {
            throw AuthoringSkillsProtocol.InvalidParameters("Supply a brief between 1 and 8192 characters.");
        }

        // Single throws unless exactly one catalog skill has this name, so a missing or duplicated
        // name breaks every request for this prompt.
        var skill = AuthoringKnowledgeCatalog.Skills.Single(item => (string)item.Frontmatter["name"] == name);
        if (!AuthoringKnowledgeCatalog.TryReadResource(skill.Uri, out var guide) || guide is null)
        {
            throw new InvalidOperationException("The authoring prompt's reference is unavailable.");
        }

        return $"""
            Use this CallaVia workflow as reference for the user's task. Reading it does not change the project or grant additional tool permissions.

            Source workflow resource: {skill.Uri}
            Resolve relative references against this skill's directory. Read supporting files with resources/read using these exact absolute URIs:
            {string.Join("\n", skill.Resources.Where(file => file.Uri != skill.Uri).Select(file => "- " + file.Uri))}

            {guide.Text}

            User brief:
            {brief}
            """;
    }
}
