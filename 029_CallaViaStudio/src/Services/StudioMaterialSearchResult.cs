namespace CallaVia.Studio.Services;

/// <summary>
/// One file found by the material search: its display name (a scenario's own title, else the file
/// name), its full path, and whether the studio opens it itself.
/// </summary>
public sealed record StudioMaterialSearchResult(string Name, string FullPath, bool IsDirectory, bool CanOpenInStudio)
{
    /// <summary>The name the result list shows.</summary>
    public string FileName => Name;
}
