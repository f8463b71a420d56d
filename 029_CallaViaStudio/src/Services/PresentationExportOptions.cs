namespace CallaVia.Studio.Services;

/// <summary>The export dialog's choices: the target format and whether images are recompressed.</summary>
public sealed record PresentationExportOptions(PresentationExportFormat Format, bool CompressImages);
