/*
 * Enters the ID3D11Multithread lock when constructed and leaves it on Dispose, so a using block
 * brackets immediate-context work.
 */
using Vortice.Direct3D11;

namespace CallaVia.Studio.Engine.Windows.Components;

internal ref struct D3D11ImmediateContextScope
{
    private ID3D11Multithread? _multithread;

    internal D3D11ImmediateContextScope(ID3D11Multithread multithread)
    {
        multithread.Enter();
        _multithread = multithread;
    }

    public void Dispose()
    {
        ID3D11Multithread? multithread = _multithread;
        // Clearing the field first makes a repeated Dispose, or one on a default instance, do
        // nothing.
        _multithread = null;
        multithread?.Leave();
    }
}
