using System.Collections.Concurrent;
using System.Drawing;
using System.Security.Cryptography;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using GdiColor = System.Drawing.Color;
using GdiRectangleF = System.Drawing.RectangleF;
using SkiaSharp;
using CallaVia.Studio.Domain.Filters;
using CallaVia.Studio.Engine.Windows.Interfaces;

#pragma warning disable CA1416 // Vortice.Direct3D11 — Windows-only API

namespace CallaVia.Studio.Engine.Windows.Components;
