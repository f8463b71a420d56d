namespace CallaVia.Studio.Domain.Services;

/// <summary>
/// Size ceilings for reading and writing project archives: the whole archive and its JSON manifest.
/// </summary>
public readonly record struct ProjectArchiveLimits(long MaximumBytes, long MaximumManifestBytes)
{
    /// <summary>Limits for archives on this machine: 8 GiB in all, 256 MiB of manifest.</summary>
    public static ProjectArchiveLimits Local { get; } = new(8L * 1024 * 1024 * 1024, 256L * 1024 * 1024);
}
