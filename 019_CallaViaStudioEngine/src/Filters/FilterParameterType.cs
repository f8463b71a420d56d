/*
 * Lists the value kinds a filter parameter can declare for editing.
 */
namespace CallaVia.Studio.Engine.Filters;

public enum FilterParameterType
{
    Float,
    Int,
    Bool,
    Color,
    Enum,
    Text,
    FilePath,
    Angle,
    Choice
}
