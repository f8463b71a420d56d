/*
 * Immutable record that wraps a read-only list of AiImageVariantPreview items.
 */
#pragma warning disable CS8618
using System.Collections.Generic;

namespace CallaVia.Studio.Services.EditorApi.Contracts;

public sealed record GenerateVariantsResponse(IReadOnlyList<AiImageVariantPreview> Variants);
