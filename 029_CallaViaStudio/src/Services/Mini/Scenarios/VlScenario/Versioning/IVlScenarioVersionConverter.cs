/*
 * Declares a converter from SourceVersion to TargetVersion, and the versioned document it
 * converts, which can validate itself.
 */
namespace CallaVia.Studio.Services.Mini.Scenarios.VlScenario.Versioning;

internal interface IVlScenarioVersionConverter
{
    int SourceVersion { get; }
    int TargetVersion { get; }
    IVlScenarioVersionedDocument Convert(IVlScenarioVersionedDocument source);
}

internal interface IVlScenarioVersionedDocument
{
    int Version { get; }
    void Validate();
}
