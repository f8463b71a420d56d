using System;
using System.Runtime.InteropServices;
using msclr.interop;

/// <summary>
/// The native capture library's memory, string, destructor and callback entry points, which the
/// wrappers call beside the device functions.
/// </summary>
internal partial class NativeMethods
{
	/// <summary>The native DirectShow capture library that the host preloads as dshowcapture.dll.</summary>
	private const string Lib = "dshowcapture";

	[DllImport(Lib, EntryPoint = "new", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void* @new(ulong size);

	[DllImport(Lib, EntryPoint = "delete", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void @delete(void* ptr, ulong size);

	[DllImport(Lib, EntryPoint = "NativeFree", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void NativeFree(sbyte* ptr);

	[DllImport(Lib, EntryPoint = "WideStringData", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe char* WideStringData(std.WideString* str);

	[DllImport(Lib, EntryPoint = "AssignWideString", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void AssignWideString(std.WideString* str, char* text);

	/// <summary>Constructs a VideoConfig in memory from @new and returns it.</summary>
	[DllImport(Lib, EntryPoint = "new_VideoConfig", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe DShow.VideoConfig* new_VideoConfig(DShow.VideoConfig* config);

	/// <summary>Points the config's frame and reactivation callbacks at the given function pointers.</summary>
	[DllImport(Lib, EntryPoint = "SetVideoCallbacks", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void SetVideoCallbacks(DShow.VideoConfig* config, IntPtr videoProc, IntPtr reactivateProc);

	[DllImport(Lib, EntryPoint = "delete_VideoConfig", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void delete_VideoConfig(DShow.VideoConfig* config);

	[DllImport(Lib, EntryPoint = "delete_AudioConfig", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void delete_AudioConfig(DShow.AudioConfig* config);

	[DllImport(Lib, EntryPoint = "DeleteVideoDevice", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void DeleteVideoDevice(DShow.VideoDevice* device, uint flags);

	[DllImport(Lib, EntryPoint = "DeleteAudioDevice", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void DeleteAudioDevice(DShow.AudioDevice* device, uint flags);

	[DllImport(Lib, EntryPoint = "DeleteDeviceId", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void DeleteDeviceId(DShow.DeviceId* id, uint flags);

	[DllImport(Lib, EntryPoint = "DeleteConfig", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void DeleteConfig(DShow.Config* config, uint flags);

	[DllImport(Lib, EntryPoint = "SetLogCallback", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void SetLogCallback(IntPtr callback, void* param);

	[DllImport(Lib, EntryPoint = "TranscodeXrgbFrame", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe int TranscodeXrgbFrame(void* nativeSrc, int nativeLength, byte[] managedDst, int width, int height);

	/// <summary>Assigns a managed string to a native wide string through a marshal context.</summary>
	internal static unsafe void SetWideString(std.WideString* target, string value)
	{
		using var context = new marshal_context();
		char* text;
		context._clean_up_list.AddLast(new UnicodeStringHandle(&text, value));
		AssignWideString(target, text);
	}
}
