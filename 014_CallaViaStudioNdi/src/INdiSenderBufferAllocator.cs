/*
 * Allocates and frees the native byte buffers that hold sender video copies.
 */
namespace CallaVia.Studio.Ndi;

internal interface INdiSenderBufferAllocator
{
    nint Allocate(int bytes);
    void Free(nint buffer);
}
