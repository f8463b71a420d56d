/*
 * Finds the GNU build ID of the loaded ELF module that contains a given code address.
 * dl_iterate_phdr visits each module of the process and calls Find with its program headers and
 * one shared Search record; Find returns 0 to move on and 1 to stop. The module whose executable
 * load segment covers Search.Function is counted in Found. Each of that module's note segments
 * lying inside a readable load segment is parsed by TryReadNotes, which writes the 20-byte ID to
 * Search.Bytes and sets Length, and all of the module's build ID notes must agree.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

internal static unsafe partial class LoadedElfBuildIdentity
{
    /// <summary>
    /// Laid out as an ELF64 program header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Header
    {
        internal uint Type;
        internal uint Flags;
        internal ulong Offset;
        internal ulong Address;
        internal ulong PhysicalAddress;
        internal ulong FileSize;
        internal ulong MemorySize;
        internal ulong Alignment;
    }

    /// <summary>
    /// These are the leading fields of the per-module record that dl_iterate_phdr passes: load
    /// bias, name, program header array and header count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Module
    {
        internal ulong Address;
        internal IntPtr Name;
        internal Header* Headers;
        internal ushort Count;
    }

    /// <summary>
    /// Carries state across callbacks: the address sought, a 20-byte output buffer, the number of
    /// matching modules and the ID length recorded so far.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Search
    {
        internal nuint Function;
        internal byte* Bytes;
        internal int Found;
        internal int Length;
    }

    [LibraryImport("libc.so.6", EntryPoint = "dl_iterate_phdr")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial int Iterate(
        delegate* unmanaged[Cdecl]<Module*, nuint, Search*, int> callback,
        Search* search);

    [UnmanagedCallersOnly(CallConvs =[typeof(CallConvCdecl)])]
    private static int Find(Module* module, nuint size, Search* search)
    {
        try
        {
            // 26 bytes reach through Count (8+8+8+2), so a shorter record lacks fields read here.
            if (module == null || size < 26
                || module->Headers == null || module->Count == 0)
            {
                return 1;
            }

            bool containsFunction = false;
            for (int i = 0; i < module->Count; i++)
            {
                Header header = module->Headers[i];
                // Only PT_LOAD segments (type 1) carrying the execute flag (bit 1) can hold the
                // function.
                if (header.Type != 1 || (header.Flags & 1) == 0)
                {
                    continue;
                }

                if (header.FileSize > header.MemorySize
                    || !Range(
                        module->Address,
                        header.Address,
                        header.MemorySize,
                        out ulong start,
                        out ulong end))
                {
                    return 1;
                }

                // For example, bias 0x7f0000000000 with segment address 0x1000 and size 0x2000
                // gives [0x7f0000001000, 0x7f0000003000), which contains a function at
                // 0x7f0000001800.
                containsFunction |= search->Function >= start && search->Function < end;
            }

            if (!containsFunction)
            {
                return 0;
            }

            // A second module claiming the same address raises Found past 1 and stops the walk.
            if (search->Found++ != 0)
            {
                return 1;
            }

            for (int i = 0; i < module->Count; i++)
            {
                Header header = module->Headers[i];
                // Only PT_NOTE segments (type 4) hold notes, and empty ones are skipped.
                if (header.Type != 4 || header.FileSize == 0)
                {
                    continue;
                }

                // Span lengths are int, so a larger note segment ends the walk.
                if (header.FileSize > int.MaxValue
                    || !Range(
                        module->Address,
                        header.Address,
                        header.FileSize,
                        out ulong noteStart,
                        out ulong noteEnd))
                {
                    return 1;
                }

                bool matchingLoad = false;
                for (int j = 0; j < module->Count; j++)
                {
                    Header load = module->Headers[j];
                    // A note segment is read from memory only when it lies wholly inside a
                    // readable (flag 4) load segment.
                    if (load.Type != 1 || (load.Flags & 4) == 0
                        || !Range(
                            module->Address,
                            load.Address,
                            load.MemorySize,
                            out ulong loadStart,
                            out ulong loadEnd))
                    {
                        continue;
                    }

                    matchingLoad |= noteStart >= loadStart && noteEnd <= loadEnd;
                }

                // Length carries over between note segments, so a later segment must repeat the ID
                // found in an earlier one.
                if (!matchingLoad || !TryReadNotes(
                        new ReadOnlySpan<byte>((void*)(nuint)noteStart, (int)header.FileSize),
                        new Span<byte>(search->Bytes, 20),
                        ref search->Length))
                {
                    return 1;
                }
            }

            return 0;
        }
        catch
        {
            // Exceptions must not leave an UnmanagedCallersOnly method, so any failure ends the
            // walk instead.
            return 1;
        }
    }

    private static bool Range(
        ulong address, ulong offset, ulong size, out ulong start, out ulong end)
    {
        start = end = 0;
        // Each addition is checked before it is made: an address of ulong.MaxValue - 0x10 with
        // offset 0x20 returns false instead of wrapping.
        if (offset > ulong.MaxValue - address)
        {
            return false;
        }

        start = address + offset;
        if (size > ulong.MaxValue - start)
        {
            return false;
        }

        end = start + size;
        return true;
    }

    internal static bool TryReadNotes(
        ReadOnlySpan<byte> notes, Span<byte> buildId, ref int length)
    {
        // Empty input succeeds and leaves length unchanged.
        while (!notes.IsEmpty)
        {
            if (notes.Length < 12)
            {
                return false;
            }

            // Each note has a 12-byte little-endian header of name size, descriptor size and type,
            // followed by a name and a descriptor each padded to four bytes. A 4-byte name with a
            // 20-byte descriptor takes 12+4+20 = 36 bytes, while a 5-byte name would occupy 8.
            uint nameLength = BinaryPrimitives.ReadUInt32LittleEndian(notes);
            uint descriptorLength = BinaryPrimitives.ReadUInt32LittleEndian(notes[4..]);
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(notes[8..]);
            // Padding is computed in ulong so a size near uint.MaxValue cannot wrap.
            ulong namePadded = (nameLength + 3ul) & ~3ul;
            ulong descriptorPadded = (descriptorLength + 3ul) & ~3ul;
            notes = notes[12..];
            if (namePadded + descriptorPadded > (ulong)notes.Length)
            {
                return false;
            }

            // A type 3 note named "GNU\0" carries the build ID, and its descriptor must be exactly
            // 20 bytes.
            if (type == 3 && nameLength == 4
                && notes[..4].SequenceEqual("GNU\0"u8))
            {
                if (descriptorLength != 20 || buildId.Length < 20)
                {
                    return false;
                }

                ReadOnlySpan<byte> candidate = notes.Slice((int)namePadded, 20);
                // When an ID was already recorded, this one must match it; otherwise the notes
                // disagree and reading fails.
                if (length != 0
                    && (length != 20
                        || !candidate.SequenceEqual(buildId[..20])))
                {
                    return false;
                }

                candidate.CopyTo(buildId);
                length = 20;
            }

            // The cast stays in range because the sum was checked against the remaining length
            // above.
            notes = notes[(int)(namePadded + descriptorPadded)..];
        }

        return true;
    }
}
