/*
 * Pairs a serialized scene element with a resource base path string.
 */
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services;

public sealed record ElementTransferItem(SceneElementDto Element, string ResourceBasePath);
