/*
 * Disposable scope that exposes one element and ends with Commit or Cancel.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

public interface IElementCreationScope : IDisposable
{
    SceneElement Element { get; }

    void Commit();

    void Cancel();
}
