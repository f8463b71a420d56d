/*
 * Lets a creation tool cancel its creation, reporting the result as a bool.
 */
namespace CallaVia.Studio.Controls;

interface ICancelableCreationTool
{
    bool CancelCreation();
}
