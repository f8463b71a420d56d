/*
 * Selects Studio guide text and returns it with its source URI, two digests and the complete
 * sorted topic and recipe indexes. The text is either a whole topic resource or a single recipe
 * section cut out of one. Topics maps fixed topic ids to skill resource paths. The recipe index is
 * built once, on first use, by scanning every distinct topic resource for "## Recipe: " headings.
 * Read validates and normalizes the selectors, resolves the recipe or topic (defaulting to
 * "overview") and hashes the returned text. Every resource is loaded through
 * AuthoringKnowledgeCatalog, and a missing one raises InvalidOperationException rather than an
 * argument error.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CallaVia.Studio.Mcp.Authoring;

/// <summary>Canonical in-memory Studio help selection.</summary>
/// <param name="Topic">Normalized selected topic or empty.</param>
/// <param name="Recipe">Normalized selected recipe or empty.</param>
/// <param name="ResourceUri">Canonical Skill or authored-recipe resource URI.</param>
/// <param name="SourceDigest">Digest of the selected catalog resource.</param>
/// <param name="ContentDigest">SHA-256 of returned selected text.</param>
/// <param name="Text">Selected catalog text; Studio persists no separate help content.</param>
/// <param name="GuideTopics">Sorted stable topic identifiers.</param>
/// <param name="Recipes">Sorted stable recipe identifiers and resource URIs.</param>
internal sealed record StudioGuideResult(
    string Topic,
    string Recipe,
    string ResourceUri,
    string SourceDigest,
    string ContentDigest,
    string Text,
    ImmutableArray<string> GuideTopics,
    ImmutableArray<StudioGuideRecipe> Recipes);

/// <summary>Platform-independent canonical Studio knowledge selector.</summary>
internal static partial class StudioKnowledgeCatalog
{
    /// <summary>All guide topics mapped to deployed Skill resources.</summary>
    private static readonly System.Collections.Frozen.FrozenDictionary<string, string> Topics =
        new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["overview"] = "callavia-studio-operator/SKILL.md",
            ["getting-started"] = "callavia-studio-operator/references/getting-started.md",
            ["settings"] = "callavia-studio-operator/references/settings.md",
            ["camera"] = "callavia-studio-operator/references/camera.md",
            ["audio"] = "callavia-studio-operator/references/audio.md",
            ["media"] = "callavia-studio-operator/references/media.md",
            ["documents"] = "callavia-studio-operator/references/documents.md",
            ["recording"] = "callavia-studio-operator/references/recording.md",
            ["outputs"] = "callavia-studio-operator/references/outputs.md",
            ["presentation"] = "callavia-studio-operator/references/presentation.md",
            ["diagnostics"] = "callavia-studio-diagnostics/references/diagnostics.md",
            ["design"] = "callavia-motion-design/SKILL.md",
            ["motion"] = "callavia-motion-design/references/motion.md",
            ["presenter"] = "callavia-presenter-story/references/presenter.md"
        }.ToFrozenDictionary(System.StringComparer.Ordinal);

    /// <summary>Sorted topic identifiers.</summary>
    private static readonly ImmutableArray<string> TopicIds =
        Topics.Keys.Order(System.StringComparer.Ordinal).ToImmutableArray();

    /// <summary>Lazily built immutable recipe index.</summary>
    private static readonly System.Lazy<System.Collections.Frozen.FrozenDictionary<string, RecipeText>> RecipeIndex =
        new(BuildRecipes);

    /// <summary>
    /// Pairs the skill URI a recipe was found in with its extracted text, which is the resource
    /// preamble plus that recipe's section.
    /// </summary>
    private sealed record RecipeText(string ResourceUri, string Text);

    /// <summary>Reads one selected recipe/topic without exposing a separate file path.</summary>
    /// <param name="topic">Optional topic, length at most 64.</param>
    /// <param name="recipe">Optional recipe ID, length at most 64.</param>
    internal static StudioGuideResult Read(string topic, string recipe)
    {
        // The 64-character limit is checked before trimming, so surrounding whitespace counts
        // toward it; an unselected selector must be passed as an empty string, not null.
        if (topic is null || recipe is null || topic.Length > 64 || recipe.Length > 64)
        {
            throw new System.ArgumentException("Select one bounded guide topic or recipe ID.");
        }

        // Topic and recipe keys are compared ordinally, so lowercasing here is what lets "Camera"
        // match "camera".
        topic = topic.Trim().ToLowerInvariant();
        recipe = recipe.Trim().ToLowerInvariant();
        // Both selectors set is rejected, while both empty falls through to the default "overview"
        // topic.
        if (topic.Length > 0 && recipe.Length > 0)
        {
            throw new System.ArgumentException("Select a topic or recipe, not both.");
        }

        AuthoringResource source;
        string text;
        if (recipe.Length > 0)
        {
            if (!RecipeIndex.Value.TryGetValue(recipe, out var selected))
            {
                throw new System.ArgumentException(
                    "Unknown recipe ID. Read studio_get_guide without selectors for the current index.");
            }

            // The resource is still loaded to supply the URI and SourceDigest of the whole file,
            // while the returned text is only the recipe excerpt.
            source = ReadResource(selected.ResourceUri);
            text = selected.Text;
        }
        else
        {
            // The normalized value is also what is returned as Topic, so an empty selection
            // reports "overview".
            topic = topic.Length == 0 ? "overview" : topic;
            if (!Topics.TryGetValue(topic, out var resource))
            {
                throw new System.ArgumentException(
                    "Unknown topic ID. Read studio_get_guide without selectors for the current index.");
            }

            source = ReadResource("skill://" + resource);
            text = source.Text;
        }

        // ContentDigest covers exactly the returned text as "sha256:" plus 64 lowercase hex
        // characters of its UTF-8 hash; the recipe list after it is re-sorted on every call.
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        return new StudioGuideResult(
            topic,
            recipe,
            source.Uri,
            source.Digest,
            "sha256:" + System.Convert.ToHexStringLower(SHA256.HashData(bytes)),
            text,
            TopicIds,
            RecipeIndex.Value
                .OrderBy(static pair => pair.Key, System.StringComparer.Ordinal)
                .Select(static pair => new StudioGuideRecipe(pair.Key, pair.Value.ResourceUri))
                .ToImmutableArray());
    }

    private static System.Collections.Frozen.FrozenDictionary<string, RecipeText> BuildRecipes()
    {
        var builder = new Dictionary<string, RecipeText>(System.StringComparer.Ordinal);
        // Distinct ensures a path shared by several topics is scanned once, and ordering makes the
        // scan order, and thus which duplicate is detected, deterministic.
        foreach (var resource in Topics.Values.Distinct(System.StringComparer.Ordinal)
                     .Order(System.StringComparer.Ordinal)
                     .Select(static path => "skill://" + path))
        {
            var source = ReadResource(resource);
            // Every "## " line counts as a section boundary; in CRLF text the captured title keeps
            // its trailing '\r', which the next statement removes.
            var matches = SectionHeading().Matches(source.Text);
            for (var index = 0; index < matches.Count; index++)
            {
                var heading = matches[index];
                var title = heading.Groups[1].Value.TrimEnd('\r');
                // Non-recipe headings are skipped here but still end the preceding recipe section.
                if (!title.StartsWith("Recipe: ", System.StringComparison.Ordinal))
                {
                    continue;
                }

                // 8 is the length of "Recipe: ", so "## Recipe: lower-third" yields "lower-third".
                var id = title[8..];
                // The 64-character cap matches Read's selector limit, so every indexed id is
                // selectable. Any invalid id fails the entire index build, and the Lazy caches
                // that exception for later accesses.
                if (id.Length > 64 || !RecipeIdentifier().IsMatch(id))
                {
                    throw new System.InvalidOperationException("A canonical workflow recipe has an invalid ID.");
                }

                // A section runs to the next heading of any kind, or to the end of the text.
                var end = index + 1 < matches.Count ? matches[index + 1].Index : source.Text.Length;
                // The text before the first heading is prepended to give context; for example, a
                // first heading at 100 and a recipe spanning 300 to 500 yields Text[..100] +
                // Text[300..500].
                var text = source.Text[..matches[0].Index] + source.Text[heading.Index..end];
                // Ids must be unique across all scanned resources, not just within one file.
                if (!builder.TryAdd(id, new RecipeText(resource, text)))
                {
                    throw new System.InvalidOperationException("Canonical workflow recipe IDs must be unique.");
                }
            }
        }

        return System.Collections.Frozen.FrozenDictionary.ToFrozenDictionary(builder, System.StringComparer.Ordinal);
    }

    /// <summary>
    /// Fails both when TryReadResource reports false and when it succeeds with a null resource.
    /// </summary>
    private static AuthoringResource ReadResource(string uri) =>
        AuthoringKnowledgeCatalog.TryReadResource(uri, out var resource) && resource is not null
            ? resource
            : throw new System.InvalidOperationException("A canonical Studio guide resource is missing.");

    [System.Text.RegularExpressions.GeneratedRegex("^## ([^\\n]+)$",
        System.Text.RegularExpressions.RegexOptions.Multiline |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex SectionHeading();

    /// <summary>
    /// \A and \z anchor the whole string, so no trailing newline is tolerated; "a--b", "x-" and
    /// uppercase ids are rejected.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\\A[a-z][a-z0-9]*(?:-[a-z0-9]+)*\\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex RecipeIdentifier();
}
