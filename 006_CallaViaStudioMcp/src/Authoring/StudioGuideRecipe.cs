/*
 * Declares an immutable record that pairs an Id with a resource URI.
 */
namespace CallaVia.Studio.Mcp.Authoring;

#region Contracts

internal sealed record StudioGuideRecipe(string Id, string ResourceUri);
#endregion
