/*
 * Declares managed entry points into a native capture library. Each extern takes a raw Device
 * pointer and forwards to the native export whose name it shares, so the caller supplies that
 * pointer and must keep it valid for every call. The status queries return one-byte booleans or a
 * Result value. CopyFrameToManaged is the one managed helper: it moves a native frame into a byte
 * array and accepts only the XRGB format.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

using std;
using DShow;

#pragma warning disable

internal partial class NativeMethods
{
	/// <summary>
	/// SetLastError lets callers read the native error code with Marshal.GetLastWin32Error after
	/// the call. SuppressUnmanagedCodeSecurity skips the per-call security stack walk on runtimes
	/// that perform it.
	/// </summary>
	[DllImport(Lib, EntryPoint = "DestroyDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void DestroyDevice(Device* arg0);

	/// <summary>
	/// Unlike the other device calls, this one returns a Device pointer, so the caller has to
	/// capture the result itself.
	/// </summary>
	[DllImport(Lib, EntryPoint = "InitializeGraph", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe Device* InitializeGraph(Device* arg0, DShow.InitGraph arg1);

	[DllImport(Lib, EntryPoint = "ShowDialog", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void ShowDialog(Device* arg0, void* arg1, DShow.DialogType arg2);

	/// <summary>
	/// U1 marshals the return as a one-byte C++ bool. Without it, the default four-byte Win32 BOOL
	/// mapping would read extra bytes of the return value and could report true for a false result.
	/// The other bool-returning imports use the same attribute.
	/// </summary>
	[DllImport(Lib, EntryPoint = "BindDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool BindDevice(Device* arg0, DeviceId* arg1);

	[DllImport(Lib, EntryPoint = "IsDeviceBound", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool IsDeviceBound(Device* arg0, DeviceId* arg1);

	[DllImport(Lib, EntryPoint = "StopDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void StopDevice(Device* arg0);

	/// <summary>
	/// This returns a Result value rather than a bool, so the managed definition of Result must
	/// match the native type exactly.
	/// </summary>
	[DllImport(Lib, EntryPoint = "QueryDeviceStatus", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe Result QueryDeviceStatus(Device* arg0);

	[DllImport(Lib, EntryPoint = "IsDeviceRunning", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool IsDeviceRunning(Device* arg0);

	[DllImport(Lib, EntryPoint = "ConfigureAudio", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool ConfigureAudio(Device* arg0, AudioConfig* arg1);

	[DllImport(Lib, EntryPoint = "ConfigureVideo", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool ConfigureVideo(Device* arg0, VideoConfig* arg1);

	[DllImport(Lib, EntryPoint = "StartDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void StartDevice(Device* arg0);

	[DllImport(Lib, EntryPoint = "IsDeviceConnected", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool IsDeviceConnected(Device* arg0);

	[DllImport(Lib, EntryPoint = "IsDeviceStreaming", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool IsDeviceStreaming(Device* arg0);

	/// <summary>
	/// Width, height, nativeLength and both buffers are forwarded unchanged to the XRGB transcoder.
	/// </summary>
	internal unsafe static int CopyFrameToManaged(void* nativeSrc, int nativeLength, byte[] managedDst, int width, int height, NetLibDirectshowCapture.VideoFormat format)
	{
		// Any other format throws NotImplementedException before native memory is read. Callers
		// must check the format first or catch the exception.
		if (format != NetLibDirectshowCapture.VideoFormat.XRGB)
		{
			throw new NotImplementedException("Input format is not supported for tanscoder.");
		}
		// The int result is whatever TranscodeXrgbFrame returns.
		return TranscodeXrgbFrame(nativeSrc, nativeLength, managedDst, width, height);
	}
}
