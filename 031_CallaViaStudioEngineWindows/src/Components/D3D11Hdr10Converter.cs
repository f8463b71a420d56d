/*
 * Converts a linear FP16 texture into a P010 HDR10 texture in two full-target draws. The luma pass
 * writes through an R16 view of the P010 texture; the chroma pass writes through an R16G16 view at
 * half width and height. The constructor compiles the three shaders from one source and creates a
 * dynamic constant buffer. CreateInput and CreateTarget wrap textures in views that the caller
 * owns and disposes, and Convert uploads the nits parameters and runs both passes. After Dispose
 * nulls the shared resources, Convert throws ObjectDisposedException.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vortice.D3DCompiler;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Converts a linear Rec.709 FP16 texture into a limited-range Rec.2020/PQ P010 texture with the
/// shaders of <see cref="D3D11Hdr10ShaderSource"/>: luma into the R16 plane view, chroma into the
/// half-size R16G16 plane view.
/// </summary>
internal sealed class D3D11Hdr10Converter : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    /// <summary>
    /// Shaders and buffer stay nullable so a failed constructor or a Dispose can release whichever
    /// were created and mark the converter as disposed.
    /// </summary>
    private ID3D11VertexShader? _vertexShader;
    private ID3D11PixelShader? _lumaShader;
    private ID3D11PixelShader? _chromaShader;
    private ID3D11Buffer? _parameters;

    /// <summary>
    /// Mirrors the shader's constant buffer; the two padding floats bring it to 16 bytes, the
    /// multiple of 16 that D3D11 requires for a constant buffer's ByteWidth.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ConversionParameters
    {
        public float SdrWhiteNits;
        public float NominalPeakNits;
        public float Padding0;
        public float Padding1;
    }

    internal D3D11Hdr10Converter(ID3D11Device device, ID3D11DeviceContext context)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        // If any compile or creation throws, Dispose releases what already exists (its null checks
        // skip the rest) before the exception propagates.
        try
        {
            _vertexShader = device.CreateVertexShader(Compiler.Compile(D3D11Hdr10ShaderSource.Source, "VSMain", "Hdr10", "vs_5_0").Span);
            _lumaShader = device.CreatePixelShader(Compiler.Compile(D3D11Hdr10ShaderSource.Source, "PSLuma", "Hdr10", "ps_5_0").Span);
            _chromaShader = device.CreatePixelShader(Compiler.Compile(D3D11Hdr10ShaderSource.Source, "PSChroma", "Hdr10", "ps_5_0").Span);
            _parameters = device.CreateBuffer(new BufferDescription
            {
                ByteWidth = (uint)Unsafe.SizeOf<ConversionParameters>(),
                Usage = ResourceUsage.Dynamic,
                BindFlags = BindFlags.ConstantBuffer,
                CPUAccessFlags = CpuAccessFlags.Write
            });
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// The returned Input owns only the new shader resource view; the texture itself stays with the
    /// caller.
    /// </summary>
    internal Input CreateInput(ID3D11Texture2D linearRec709)
    {
        ArgumentNullException.ThrowIfNull(linearRec709);
        var description = linearRec709.Description;
        return new Input(_device.CreateShaderResourceView(linearRec709), (int)description.Width, (int)description.Height);
    }

    internal Target CreateTarget(ID3D11Texture2D p010)
    {
        ArgumentNullException.ThrowIfNull(p010);
        var description = p010.Description;
        if (description.Format != Format.P010)
            throw new ArgumentException("The HDR10 target must be a P010 texture.", nameof(p010));
        // Both views cover the same P010 texture: for this planar format an R16 view addresses the
        // luma plane and an R16G16 view the interleaved chroma plane.
        var luma = _device.CreateRenderTargetView(p010, new RenderTargetViewDescription
        {
            Format = Format.R16_UNorm,
            ViewDimension = RenderTargetViewDimension.Texture2D
        });
        try
        {
            var chroma = _device.CreateRenderTargetView(p010, new RenderTargetViewDescription
            {
                Format = Format.R16G16_UNorm,
                ViewDimension = RenderTargetViewDimension.Texture2D
            });
            return new Target(luma, chroma, (int)description.Width, (int)description.Height);
        }
        catch
        {
            // The luma view is released here when the chroma view fails, because no Target exists
            // yet to own it.
            luma.Dispose();
            throw;
        }
    }

    internal unsafe void Convert(Input input, Target target, float sdrWhiteNits, float nominalPeakNits)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(target);
        ObjectDisposedException.ThrowIf(_parameters is null, this);
        // WriteDiscard hands back fresh memory for the whole buffer, so every call writes all 16
        // bytes; the padding comes from the struct's zero defaults.
        var mapped = _context.Map(_parameters, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        try
        {
            Unsafe.Write(mapped.DataPointer.ToPointer(), new ConversionParameters
            {
                SdrWhiteNits = sdrWhiteNits,
                NominalPeakNits = nominalPeakNits
            });
        }
        finally
        {
            // Unmapping in finally keeps the buffer from staying mapped when the write throws,
            // since a mapped buffer cannot be used by the draws.
            _context.Unmap(_parameters, 0);
        }

        try
        {
            // No input layout or vertex buffer is bound, so Draw(3, 0) relies on the vertex shader
            // building its three vertices from the vertex index alone.
            _context.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
            _context.IASetInputLayout(null);
            _context.VSSetShader(_vertexShader);
            // A null blend state restores the default with blending off, so the shader output
            // replaces the target's contents.
            _context.OMSetBlendState(null);
            _context.PSSetConstantBuffer(0, _parameters);
            _context.PSSetShaderResource(0, input.View);

            _context.OMSetRenderTargets(target.Luma);
            _context.RSSetViewport(new Viewport(0, 0, target.Width, target.Height));
            _context.PSSetShader(_lumaShader);
            _context.Draw(3, 0);

            _context.OMSetRenderTargets(target.Chroma);
            // Chroma is subsampled two to one on both axes; a 3840x2160 target draws its chroma
            // pass into a 1920x1080 viewport.
            _context.RSSetViewport(new Viewport(0, 0, target.Width / 2, target.Height / 2));
            _context.PSSetShader(_chromaShader);
            _context.Draw(3, 0);
        }
        finally
        {
            // Unbinding the input view and the render targets leaves neither texture bound to the
            // context after the call, including after a failed draw.
            _context.PSSetShaderResource(0, null!);
            _context.UnsetRenderTargets();
        }
    }

    /// <summary>
    /// Releases in reverse order of creation; nulling each field makes a second call do nothing.
    /// </summary>
    public void Dispose()
    {
        _parameters?.Dispose();
        _parameters = null;
        _chromaShader?.Dispose();
        _chromaShader = null;
        _lumaShader?.Dispose();
        _lumaShader = null;
        _vertexShader?.Dispose();
        _vertexShader = null;
    }

    internal sealed class Input : IDisposable
    {
        internal Input(ID3D11ShaderResourceView view, int width, int height)
        {
            View = view;
            Width = width;
            Height = height;
        }

        internal ID3D11ShaderResourceView View { get; }
        internal int Width { get; }
        internal int Height { get; }

        public void Dispose() => View.Dispose();
    }

    /// <summary>
    /// Owns both render target views of one P010 texture; disposing it releases chroma before luma
    /// and leaves the texture to the caller.
    /// </summary>
    internal sealed class Target : IDisposable
    {
        internal Target(ID3D11RenderTargetView luma, ID3D11RenderTargetView chroma, int width, int height)
        {
            Luma = luma;
            Chroma = chroma;
            Width = width;
            Height = height;
        }

        internal ID3D11RenderTargetView Luma { get; }
        internal ID3D11RenderTargetView Chroma { get; }
        internal int Width { get; }
        internal int Height { get; }

        public void Dispose()
        {
            Chroma.Dispose();
            Luma.Dispose();
        }
    }
}
