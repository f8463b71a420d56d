namespace CallaVia.Studio.Browser;

/// <summary>Namespace, cache and log paths of private browser storage.</summary>
public sealed record PrivateBrowserStoragePaths(string Namespace, string Cache, string Logs);
