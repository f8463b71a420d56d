namespace CallaVia.Studio.Models;

/// <summary>Where an imported document's slides are placed.</summary>
public enum DocumentImportDestination
{
    /// <summary>
    /// CurrentPresentation is the default value.
    /// </summary>
    CurrentPresentation,
    NewPresentation
}
