/*
 * Supplies the IUnknown interface id and a virtual method table taken from
 * IDirect3DDxgiInterfaceAccessCastable.Vtable for source-generated COM interop.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;

internal class ManagedUnknownInterfaceType : IIUnknownInterfaceType
{
    public static unsafe void** ManagedVirtualMethodTable
        => (void**)Unsafe.AsPointer(in IDirect3DDxgiInterfaceAccessCastable.Vtable);

    public static Guid Iid { get; } = new Guid("a9b3d012-3df2-4ee3-b8d1-8695f457d3c1");
}
