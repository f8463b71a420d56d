/*
 * Exposes the creation tool's active pointer id as a nullable int.
 */
namespace CallaVia.Studio.Controls;

interface ISinglePointerCreationTool
{
    int? ActivePointerId { get; }
}
