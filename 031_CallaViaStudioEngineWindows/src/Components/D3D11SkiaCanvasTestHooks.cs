/*
 * Forwards each named stage string to the callback supplied at construction.
 */
using System;

namespace CallaVia.Studio.Engine.Windows.Components
{
    internal sealed class D3D11SkiaCanvasTestHooks
    {
        private readonly Action<string> _stage;
        public D3D11SkiaCanvasTestHooks(Action<string> stage) => _stage = stage;
        internal void Stage(string name) => _stage(name);
    }
}
