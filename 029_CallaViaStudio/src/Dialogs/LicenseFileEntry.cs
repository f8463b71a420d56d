namespace CallaVia.Studio.Dialogs;

/// <summary>
/// Single-record representation of a discovered license file.
/// </summary>
public sealed record LicenseFileEntry(string Name, string FilePath);
