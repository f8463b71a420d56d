using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Commands;

public sealed partial class PdfGroupBoundsCommand
{
    /// <summary>
    /// Each scene of the project that holds some of the pages gets one notification for its own
    /// pages; without a project nothing is told beyond the recorder's shadows.
    /// </summary>
    private void NotifyOwningScenes()
    {
        if (_project is null) return;
        var dispatch = new ContentNotificationDispatch();
        foreach (var scene in _project.Scenes)
        {
            var owned = scene.GetElementsCopy().Where(_elements.Contains).ToList();
            if (owned.Count == 0) continue;
            try { scene.NotifyElementsModified(owned, SceneElementChangeType.Modified); }
            catch (Exception exception) { dispatch.Record(exception); }
        }
        dispatch.ThrowIfFailed();
    }
}
