using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Services;

/// <summary>A 3D model registered in project storage, with the importer's diagnostics.</summary>
internal sealed record NativeModel3DImportedResource(ResourceHandle Resource, IReadOnlyList<string> Diagnostics);
