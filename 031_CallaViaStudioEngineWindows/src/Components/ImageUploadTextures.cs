/*
 * Pools dynamic, CPU-writable B8G8R8A8 textures, each paired with a shader resource view, so image
 * pixels can be written from the CPU and then sampled by shaders. The Compositor.ShapeFittedSlots
 * base decides when to call Create for a given width and height and when to Destroy a pooled
 * resource.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CallaVia.Studio.Engine.Windows.Components;
using StaticDevice = Vortice.Direct3D11.ID3D11Device;

internal sealed class ImageUploadTexture : IDisposable
{
    public ImageUploadTexture(ID3D11Texture2D texture, ID3D11ShaderResourceView view)
    {
        Texture = texture;
        View = view;
    }

    internal ID3D11Texture2D Texture { get; }
    internal ID3D11ShaderResourceView View { get; }

    public void Dispose()
    {
        // The view refers to the texture, so it is released first.
        View.Dispose();
        Texture.Dispose();
    }
}

internal sealed class ImageUploadTextures
    : Compositor.ShapeFittedSlots<ImageUploadTexture>
{
    private StaticDevice _device;
    public ImageUploadTextures(StaticDevice device) : base(4)
    {
        _device=device;
    }

    protected override ImageUploadTexture Create(
    int width,
    int height)
    {
        // One mip level, no multisampling, Dynamic usage and CPU write access together allow the
        // CPU to map the texture for writing and shaders to bind it as a resource.
        var texture = _device.CreateTexture2D(
            new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.Write
            });

        // If creating the view throws, the new texture is disposed before the exception is
        // rethrown, so a failed Create leaves nothing allocated.
        try
        {
            var view = _device.CreateShaderResourceView(texture);
            return new ImageUploadTexture(texture, view);
        }
        catch
        {
            texture.Dispose();
            throw;
        }
    }

    protected override void Destroy(
        ImageUploadTexture resource)
    {
        resource.Dispose();
    }
}
