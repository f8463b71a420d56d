/*
 * Loads a DeckLink type library from the given server file without registering it, and compares it
 * against this assembly's interop declarations, collecting each difference as a text line. Three
 * checks run in turn. Each generated COM interface in the interop namespace has its declared
 * methods compared slot by slot, the raw slots are compared by name, and every enum member must
 * exist as a constant in the library's matching enum. Two coclass CLSIDs are then compared, and a
 * run that found no interfaces or no enums is itself reported. Once loaded, the library is
 * released however the check exits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;

namespace CallaVia.Studio.Camera.Windows.DeckLink.Interop;

/// <summary>
/// Сверяет раскладку слотов vtable и значения перечислений нашего интеропа с библиотекой
/// типов установленного DecklinkAPI.dll, а также CLSID классов iterator и API information.
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class TypeLibConformance
{
    /// <summary>
    /// An empty Mismatches list means the comparison found no differences. The counts show how many
    /// interfaces, slots, enums and enum values were visited.
    /// </summary>
    public sealed record Result(IReadOnlyList<string> Mismatches, int Interfaces, int Slots, int Enums, int EnumValues);

    /// <summary>
    /// Tells LoadTypeLibEx to load the library without registering it.
    /// </summary>
    private const int RegkindNone = 2;
    /// <summary>
    /// The HRESULT raised when the library has no type for a requested GUID, which Slots turns into
    /// null.
    /// </summary>
    private const int TypeElementNotFound = unchecked((int)0x8002802B);

    [LibraryImport("oleaut32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int LoadTypeLibEx(string file, int regKind, out nint typeLib);

    /// <summary>
    /// IIDs of the raw-pointer interfaces, used only to look up their slots in the library.
    /// </summary>
    private static readonly Guid IidVideoFrame = new("6502091c-615f-4f51-baf6-45c4256dd5b0");

    private static readonly Guid IidVideoInputFrame = new("c9add3d2-be52-488d-ab2d-7fdef7af0c95");

    private static readonly Guid IidAudioInputPacket = new("e43d5870-2894-11de-8c30-0800200c9a66");

    /// <summary>
    /// Слоты, которые вызываются через сырые указатели в обход сгенерированных интерфейсов.
    /// </summary>
    private static readonly (Guid Iid, int Slot, string Name)[] RawSlots =
    [
        (IidVideoFrame, 3, "GetWidth"),
        (IidVideoFrame, 4, "GetHeight"),
        (IidVideoFrame, 5, "GetRowBytes"),
        (IidVideoFrame, 6, "GetPixelFormat"),
        (IidVideoFrame, 7, "GetFlags"),
        (IidVideoInputFrame, 10, "GetStreamTime"),
        (IidVideoInputFrame, 11, "GetHardwareReferenceTimestamp"),
        (DeckLinkRuntime.IidVideoBuffer, 3, "GetBytes"),
        (DeckLinkRuntime.IidVideoBuffer, 4, "StartAccess"),
        (DeckLinkRuntime.IidVideoBuffer, 5, "EndAccess"),
        (IidAudioInputPacket, 3, "GetSampleFrameCount"),
        (IidAudioInputPacket, 4, "GetBytes"),
        (IidAudioInputPacket, 5, "GetPacketTime"),
        (typeof(IDeckLinkDisplayMode).GUID, 4, "GetDisplayMode"),
        (typeof(IDeckLinkDisplayMode).GUID, 5, "GetWidth"),
        (typeof(IDeckLinkDisplayMode).GUID, 6, "GetHeight"),
        (typeof(IDeckLinkDisplayMode).GUID, 7, "GetFrameRate"),
    ];

    /// <summary>
    /// Takes the path of a server DLL, such as the one FindRegisteredServer reads from the
    /// registry, and reads the type library embedded in it.
    /// </summary>
    public static Result Check(string server)
    {
        int loaded = LoadTypeLibEx(server, RegkindNone, out nint ptr);
        if (loaded != 0)
        {
            // A load failure ends the check at once, with a single mismatch and all counts zero.
            return new([$"LoadTypeLibEx {DeckLinkRuntime.Hr(loaded)}"], 0, 0, 0, 0);
        }

        // The runtime wrapper holds its own reference, so the one returned by LoadTypeLibEx is
        // released immediately.
        ITypeLib lib = (ITypeLib)Marshal.GetObjectForIUnknown(ptr);
        Marshal.Release(ptr);

        try
        {
            List<string> mismatches = [];
            int interfaces = 0;
            int slots = 0;
            int enums = 0;
            int values = 0;

            // Indexes every library type by name for the enum and coclass lookups; if a name
            // repeats, the last entry wins.
            Dictionary<string, ITypeInfo> types = new(StringComparer.Ordinal);
            for (int i = 0; i < lib.GetTypeInfoCount(); i++)
            {
                lib.GetTypeInfo(i, out ITypeInfo info);
                info.GetDocumentation(-1, out string name, out _, out _, out _);
                types[name] = info;
            }

            Assembly assembly = typeof(TypeLibConformance).Assembly;

            foreach (Type iface in assembly.GetTypes().Where(t => t.IsInterface
                && t.Namespace == typeof(IDeckLinkInput).Namespace
                && t.GetCustomAttribute<GeneratedComInterfaceAttribute>() is not null))
            {
                // Metadata token order follows declaration order, so the i-th declared method is
                // expected at vtable slot 3 + i, right after the three IUnknown slots. Reordering
                // members in source changes what gets compared.
                string[] declared = iface.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .OrderBy(m => m.MetadataToken)
                    .Select(m => m.Name)
                    .ToArray();

                Dictionary<int, string>? libSlots = Slots(lib, iface.GUID);
                // An interface whose IID is missing from the library still counts, but its slots
                // do not.
                interfaces++;
                if (libSlots is null)
                {
                    mismatches.Add($"{iface.Name} {{{iface.GUID}}}: IID нет в библиотеке типов");
                    continue;
                }

                for (int i = 0; i < declared.Length; i++)
                {
                    slots++;
                    // Extra library slots beyond the declared methods are not reported; only each
                    // declared name is checked.
                    if (!libSlots.TryGetValue(3 + i, out string? actual) || actual != declared[i])
                    {
                        mismatches.Add($"{iface.Name} слот {3 + i}: объявлен {declared[i]}, в runtime {actual ?? "нет"}");
                    }
                }
            }

            foreach (var (iid, slot, name) in RawSlots)
            {
                Dictionary<int, string>? libSlots = Slots(lib, iid);
                // Unlike the interface loop, a missing IID here still counts the slot and is
                // reported once per entry.
                slots++;
                if (libSlots is null || !libSlots.TryGetValue(slot, out string? actual) || actual != name)
                {
                    mismatches.Add($"сырой слот {{{iid}}}[{slot}]: ожидается {name}, в runtime {(libSlots is null ? "IID нет" : libSlots.GetValueOrDefault(slot, "нет"))}");
                }
            }

            foreach (Type enumType in assembly.GetTypes().Where(t => t.IsEnum && t.Namespace == typeof(BMDPixelFormat).Namespace))
            {
                // Each enum is looked up as the library type with a leading underscore, so
                // BMDPixelFormat maps to _BMDPixelFormat.
                if (!types.TryGetValue("_" + enumType.Name, out ITypeInfo? info))
                {
                    mismatches.Add($"перечисление _{enumType.Name} нет в библиотеке типов");
                    continue;
                }

                // The check runs one way: every C# member must exist in the library, but library
                // constants missing from the C# enum go unreported.
                HashSet<uint> libValues = EnumValues(info);
                enums++;

                // Нулевой член Flags-перечислений со значениями библиотеки не сверяется.
                bool flags = enumType.GetCustomAttribute<FlagsAttribute>() is not null;
                foreach (object member in Enum.GetValues(enumType))
                {
                    // A negative member is reinterpreted as unsigned, so high-bit flags keep their
                    // bit pattern.
                    uint value = unchecked((uint)Convert.ToInt64(member, CultureInfo.InvariantCulture));
                    values++;
                    // Values are counted before this skip, so the zero member of a Flags enum adds
                    // to the total even though it is never compared.
                    if (flags && value == 0)
                    {
                        continue;
                    }
                    if (!libValues.Contains(value))
                    {
                        mismatches.Add($"{enumType.Name}.{member} = 0x{value:X8}: значения нет в _{enumType.Name}");
                    }
                }
            }

            (string Name, Guid Clsid)[] coclasses = [
                ("CDeckLinkIterator", DeckLinkRuntime.ClsidIterator),
                ("CDeckLinkAPIInformation", DeckLinkRuntime.ClsidApiInformation),
            ];
            foreach ((string name, Guid clsid) in coclasses)
            {
                // A coclass missing from the library produces the same CLSID mismatch as one with
                // a different GUID.
                if (!types.TryGetValue(name, out ITypeInfo? info) || Guid(info) != clsid)
                {
                    mismatches.Add($"{name}: CLSID {clsid} не совпадает с библиотекой типов");
                }
            }

            // Пустая сверка считается расхождением, чтобы проверка не проходила молча.
            if (interfaces == 0 || enums == 0)
            {
                mismatches.Add("сверять нечего: не найдены объявления интерфейсов или перечислений");
            }

            return new(mismatches, interfaces, slots, enums, values);
        }
        finally
        {
            // Fully releases the wrapper, dropping the library reference taken at load.
            Marshal.FinalReleaseComObject(lib);
        }
    }

    /// <summary>
    /// Maps each of the type's functions to its vtable slot. Because oVft is a byte offset, an
    /// offset of 32 on 64-bit gives slot 4.
    /// </summary>
    private static Dictionary<int, string>? Slots(ITypeLib lib, Guid iid)
    {
        try
        {
            // When the IID is not in the library this throws the not-found HRESULT, which is
            // caught below; other COM errors propagate out of Check.
            lib.GetTypeInfoOfGuid(ref iid, out ITypeInfo info);
            info.GetTypeAttr(out nint attr);
            // The structure is copied out before ReleaseTypeAttr frees the native memory.
            TYPEATTR ta = Marshal.PtrToStructure<TYPEATTR>(attr);
            info.ReleaseTypeAttr(attr);

            Dictionary<int, string> slots = [];
            // cFuncs counts only the type's own functions while oVft is an absolute offset, so
            // inherited slots are left out of the dictionary rather than renumbered.
            for (int i = 0; i < ta.cFuncs; i++)
            {
                info.GetFuncDesc(i, out nint md);
                FUNCDESC fd = Marshal.PtrToStructure<FUNCDESC>(md);
                info.ReleaseFuncDesc(md);

                string[] names = new string[1];
                // Asks GetNames for one name only, the function's own name.
                info.GetNames(fd.memid, names, 1, out _);
                slots[fd.oVft / nint.Size] = names[0];
            }

            return slots;
        }
        catch (COMException e) when (e.HResult == TypeElementNotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// Collects an enum type's constant values as unsigned numbers.
    /// </summary>
    private static HashSet<uint> EnumValues(ITypeInfo info)
    {
        info.GetTypeAttr(out nint attr);
        TYPEATTR ta = Marshal.PtrToStructure<TYPEATTR>(attr);
        info.ReleaseTypeAttr(attr);

        HashSet<uint> values = [];
        for (int i = 0; i < ta.cVars; i++)
        {
            info.GetVarDesc(i, out nint vd);
            VARDESC desc = Marshal.PtrToStructure<VARDESC>(vd);
            // Only constant members carry a value, but the descriptor is released for every
            // member.
            if (desc.varkind == VARKIND.VAR_CONST)
            {
                object value = Marshal.GetObjectForNativeVariant(desc.desc.lpvarValue);
                // Constants of any variant type other than int are skipped. An int of -2147483648
                // is stored as 0x80000000, the same bits the member loop produces for a high-bit
                // flag.
                if (value is int i32)
                {
                    values.Add(unchecked((uint)i32));
                }
            }

            info.ReleaseVarDesc(vd);
        }

        return values;
    }

    /// <summary>
    /// Reads a type's GUID, used here as the coclass CLSID.
    /// </summary>
    private static Guid Guid(ITypeInfo info)
    {
        info.GetTypeAttr(out nint attr);
        Guid guid = Marshal.PtrToStructure<TYPEATTR>(attr).guid;
        info.ReleaseTypeAttr(attr);
        return guid;
    }
}
