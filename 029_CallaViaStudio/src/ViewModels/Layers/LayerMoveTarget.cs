/*
 * Holds a destination scene together with an index and a display label.
 */
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.ViewModels.Layers;

public sealed record LayerMoveTarget(Scene Scene, int Index, string Label);
