/*
 * Disposable scope that gathers element removals, then commits or rolls them back.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

public interface IElementRemovalScope : IDisposable
{
    bool Remove(SceneElement element);

    void Commit();

    void Rollback();
}
