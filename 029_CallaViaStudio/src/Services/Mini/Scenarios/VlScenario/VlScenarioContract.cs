/*
 * Holds the VlScenario archive contract: version numbers, fixed entry names, the resource prefix,
 * and error codes for archive, entry, manifest, scenario, version, conversion and resource faults.
 */
namespace CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

internal static class VlScenarioContract
{
    internal const int V1Version = 1;
    internal const int CurrentVersion = 1;
    internal const string ManifestEntryName = "manifest.json";
    internal const string ScenarioEntryName = "scenario.json";
    /// <summary>
    /// The trailing slash is part of the prefix. So resources/logo.png starts with it, while a root
    /// entry such as resources.json does not.
    /// </summary>
    internal const string ResourceEntryPrefix = "resources/";
}

internal enum VlScenarioContractErrorCode
{
    InvalidInputStream,
    InvalidArchive,
    InvalidEntryPath,
    DuplicateEntry,
    UnexpectedEntry,
    UnsupportedEntry,
    IntegrityMismatch,
    InvalidManifest,
    InvalidScenario,
    UnsupportedVersion,
    MissingConverter,
    ConversionFailed,
    SemanticLoss,
    MissingResource,
    UnexpectedResource,
    InvalidResourceReference,
    OperationalLimitExceeded,
    UndeclaredResource,
}
