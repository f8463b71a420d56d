/*
 * Immutable record pairing a source path with a relative path, compared by value.
 */
namespace CallaVia.Studio.Domain.Resources;

public sealed record NativeModel3DResourceAlias(string SourcePath, string RelativePath);
