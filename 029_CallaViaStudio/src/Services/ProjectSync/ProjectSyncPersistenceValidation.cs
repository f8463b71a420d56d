namespace CallaVia.Studio.Services.ProjectSync;

/// <summary>
/// Shared checks for values project sync stores: local paths and SHA-256 digests.
/// </summary>
internal static class ProjectSyncPersistenceValidation
{
    /// <summary>
    /// Windows and macOS file systems ignore case by default; elsewhere paths compare exactly.
    /// </summary>
    internal static StringComparison PathComparison() =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    internal static string NormalizeLocalPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("A project sync path must be absolute.", nameof(path));
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    /// <summary>
    /// A digest is 64 lower-case hexadecimal characters.
    /// </summary>
    internal static void ValidateSha256(string? value, string parameterName)
    {
        if (value is not { Length: 64 } || !value.All(character => char.IsAsciiDigit(character) || character is >= 'a' and <= 'f'))
            throw new ArgumentException("A SHA-256 digest must be 64 lower-case hexadecimal characters.", parameterName);
    }
}
