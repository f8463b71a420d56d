namespace CallaVia.Studio.Models;

/// <summary>
/// EditableObjects is the default value.
/// </summary>
public enum PdfImportMode
{
    EditableObjects,
    PageImages,
    VectorOnly = EditableObjects
}
