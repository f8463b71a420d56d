using System.Reflection;

namespace CallaVia.Studio.Domain.Draw;

/// <summary>
/// InkTool carries same-value aliases, so ToString may answer with an alias ("Stroke" for
/// Drawing). A tool stored or compared as text goes by its first declared name.
/// </summary>
public static class InkToolNames
{
    private static readonly Dictionary<InkTool, string> Names = typeof(InkTool)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .OrderBy(static field => field.MetadataToken)
        .GroupBy(static field => (InkTool)field.GetValue(null)!)
        .ToDictionary(static group => group.Key, static group => group.First().Name);

    public static string Name(this InkTool tool) => Names.TryGetValue(tool, out var name) ? name : tool.ToString();
}
