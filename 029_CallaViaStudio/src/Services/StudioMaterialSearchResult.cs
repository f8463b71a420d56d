namespace CallaVia.Studio.Services;

/// <summary>One file found by the material search; only studio documents open in the editor.</summary>
public sealed record StudioMaterialSearchResult(string Name, string FullPath, bool IsDirectory, bool CanOpenInStudio)
{
    /// <summary>The name the result list shows.</summary>
    public string FileName => Name;
}
