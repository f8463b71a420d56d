using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Model3D;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

/// <summary>
/// Points a native 3D model element at an imported resource as one undoable property step.
/// </summary>
internal static class NativeModel3DResourceApplication
{
    /// <summary>
    /// retained turns true once the element's source names the resource, so from then on the
    /// project, not the caller, owns it; a failed apply rolls the step back and leaves it false.
    /// </summary>
    internal static void Apply(
        ISceneOperationScopes scopes,
        Scene scene,
        SceneElement element,
        string relativePath,
        string description,
        out bool retained,
        NativeModel3DProceduralDefinition? definition)
    {
        retained = false;
        var properties = element.GetProperties<NativeModel3DProperties>();
        using var operation = scopes.BeginPropertyOperation(scene, [element], description);
        try
        {
            properties.SetSource(relativePath, definition);
        }
        catch
        {
            operation.Rollback();
            throw;
        }
        retained = true;
    }
}
