/*
 * Immutable record pairing a relative path with content held as a stream.
 */
using System.IO;

namespace CallaVia.Studio.Domain.Resources;

public sealed record NativeModel3DBundleFile(string RelativePath, Stream Content);
