using System.Collections.Concurrent;
using System.Runtime;
using System.Runtime.CompilerServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using CallaVia.Studio.Engine.Windows.Interfaces;

#pragma warning disable CA1416 // Vortice.Direct3D11 — Windows-only API

namespace CallaVia.Studio.Engine.Windows.Components;
