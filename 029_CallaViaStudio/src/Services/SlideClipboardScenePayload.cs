/*
 * Pairs a source scene id with that scene's serialized JSON as immutable bytes.
 */
using System.Collections.Immutable;

namespace CallaVia.Studio.Services;

public sealed record SlideClipboardScenePayload(Guid SourceSceneId, ImmutableArray<byte> SceneJson);
