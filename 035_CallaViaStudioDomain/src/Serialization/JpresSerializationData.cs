/*
 * Names the property keys of a JPRES source envelope and reports which of them hold resource
 * paths.
 */
namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// JPRES source-envelope keys.
/// </summary>
public static class JpresSerializationData
{
    public const string EnvelopeType = "jpres.resources";
    public const string PresentationKey = "jpresSourcePresentation";
    public const string ArchivePathKey = "jpresSourceArchivePath";
    public const string BaselineKey = "jpresSourceBaseline";

    public static IReadOnlyList<string> GetResourceKeys(
        IReadOnlyDictionary<string, object> properties)
    {
        if (!properties.ContainsKey(ArchivePathKey))
        {
            return Array.Empty<string>();
        }

        // Once the archive key is present it must hold a non-blank string; otherwise the envelope
        // is rejected rather than returning an empty list.
        if (!ResourcePropertyPath.TryReadString(properties, ArchivePathKey, out string? archivePath) ||
            string.IsNullOrWhiteSpace(archivePath))
        {
            throw new InvalidDataException("JPRES source envelope has no archive path.");
        }

        return [ArchivePathKey];
    }
}
