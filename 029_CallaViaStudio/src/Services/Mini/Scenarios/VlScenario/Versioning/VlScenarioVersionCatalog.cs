/*
 * Registers one-step converters by source version, derives the accepted versions from them, and
 * walks a document up to the current version. ConvertToCurrent validates the input and every
 * intermediate result, and turns converter failures into VlScenarioContractException.
 */
namespace CallaVia.Studio.Services.Mini.Scenarios.VlScenario.Versioning;

/// <summary>
/// The versions a reader accepts and the one-step converters that bring an older document up to
/// the current version. Production knows only version 1.
/// </summary>
internal sealed class VlScenarioVersionCatalog
{
    private readonly Dictionary<int, IVlScenarioVersionConverter> _converters;

    internal VlScenarioVersionCatalog(int currentVersion, IEnumerable<IVlScenarioVersionConverter> converters)
    {
        CurrentVersion = currentVersion;
        _converters = [];
        foreach (var converter in converters)
        {
            // Rejects a converter that skips or goes back a version, and a second converter for
            // the same source version.
            if (converter.TargetVersion != converter.SourceVersion + 1 || !_converters.TryAdd(converter.SourceVersion, converter))
                throw new ArgumentException("Converters must each step one version, once.", nameof(converters));
        }
        var versions = new HashSet<int> { currentVersion };
        // Only an unbroken chain counts: with current 3 and converters from 2 and 0, Versions is
        // {3, 2}, because the walk stops at 1.
        for (var version = currentVersion - 1; _converters.ContainsKey(version); version--) versions.Add(version);
        Versions = versions;
    }

    internal static VlScenarioVersionCatalog CreateProduction() => new(VlScenarioContract.CurrentVersion, []);

    internal int CurrentVersion { get; }

    internal IReadOnlySet<int> Versions { get; }

    internal IVlScenarioVersionedDocument ConvertToCurrent(IVlScenarioVersionedDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        document.Validate();
        while (document.Version < CurrentVersion)
        {
            // A gap in the chain ends conversion with MissingConverter.
            if (!_converters.TryGetValue(document.Version, out var converter))
                throw new VlScenarioContractException(VlScenarioContractErrorCode.MissingConverter,
                    "No converter for the scenario version.");
            IVlScenarioVersionedDocument next;
            // Contract errors from a converter pass through unchanged; any other exception is
            // wrapped as ConversionFailed.
            try
            {
                next = converter.Convert(document);
            }
            catch (VlScenarioContractException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new VlScenarioContractException(VlScenarioContractErrorCode.ConversionFailed,
                    "Scenario conversion failed.", exception);
            }
            // The result must be exactly one version up, so the loop cannot stall or skip a step.
            if (next is null || next.Version != converter.TargetVersion)
                throw new VlScenarioContractException(VlScenarioContractErrorCode.ConversionFailed,
                    "Converter produced the wrong version.");
            next.Validate();
            document = next;
        }
        // A version above current reaches this check only because the loop never runs for it; such
        // a document has still passed Validate above.
        if (document.Version != CurrentVersion)
            throw new VlScenarioContractException(VlScenarioContractErrorCode.UnsupportedVersion,
                "Scenario version is newer than this program.");
        return document;
    }
}
